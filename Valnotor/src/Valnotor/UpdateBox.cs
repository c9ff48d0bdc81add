using System.Windows;

namespace Valnotor
{
	/// <summary>
	/// The update notice: the new version and its notice, asking whether to open the download page.
	/// </summary>
	static class UpdateBox
	{
		public static MessageBoxResult Show(string new_ver, string notice)
		{
			string text = "새 버전(" + new_ver + ")이 있습니다.\n\n" + notice + "\n\n다운로드 페이지로 이동하시겠습니까?";
			return MessageBox.Show(text, "업데이트 확인", MessageBoxButton.YesNo, MessageBoxImage.Information);
		}
	}
}
