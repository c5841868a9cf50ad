namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Kind of error shown by the ErrorPromptFragment; stored as an int in its Arguments.
	/// </summary>
	public enum ErrorPromptType
	{
		General,
		NoConnection,
		SSL
	}
}
