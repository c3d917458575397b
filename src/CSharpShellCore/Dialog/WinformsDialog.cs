namespace CSharpShellCore.Dialog
{
    /// <summary>
    /// Specifies identifiers to indicate the result of a dialog box.
    /// </summary>
    public enum ExitResult
    {
        ResultNone = -1,

        //
        // Summary:
        //     The dialog box return value is OK.
        ResultOk = 100,
        //
        // Summary:
        //     The dialog box return value is Cancel.
        ResultCanceled = 101,
    }

    /// <summary>
    /// FileDialog UI mode
    /// </summary>
    public enum FileDialogMode
    {
        //
        // Summary:
        //     no open or save dialog will be displayed
        None,
        OpenFile = 1,
        OpenMultiFile = 2,
        OpenFolder = 3,
        SaveFile = 4,
    }
}
