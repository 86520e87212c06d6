/*
 * Declares the client application values; none has an explicit number, so each takes its position,
 * starting with Outlook at zero.
 */
namespace ClientSetup.WPF
{
    /// <summary>
    /// Set of possible ClientApp values.
    /// </summary>
    public enum ClientApps
    {
        Outlook,
        AdminOnline,
        Toshiba,
        Desktop,
        DesktopEditSend,
        DesktopImport,
        DesktopPrinter,
        DesktopScanner,
        OCR,
        Update,
        UploadService,
        WEC,
        WorkflowDesigner
    }
}
