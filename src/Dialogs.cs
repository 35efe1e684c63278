/*
 * Builds and shows the installer's modal dialogs. Each helper creates a DialogWindow with a fixed
 * button order and passes it to ShowModal, which returns the index of the clicked button. The
 * helper then compares that index with the matching choice constant to give a bool. Error dialogs
 * add links that copy the details together with the log tail, or that open the log folder.
 */
using System.Windows;

namespace Dalnerix.OptimaSaaS.Installer;

public static class Dialogs
{
    /// <summary>
    /// These constants are button indices and match the order in the factories below: Retry is
    /// second in [Close, Retry], and each of the others is the first button.
    /// </summary>
    public const int RetryChoice = 1;
    public const int Windows10Continue = 0;
    public const int StopChoice = 0;
    public const int CloseAppChoice = 0;
    public const int AllowChoice = 0;

    /// <summary>
    /// Returns the index of the clicked button; primaryIndex marks the default button.
    /// </summary>
    public static int Show(string title, string message, string[] buttons, int primaryIndex,
        Window? owner, DialogKind kind = DialogKind.Question, bool cancelByDefault = false) =>
        ShowModal(new DialogWindow(title, message, buttons, primaryIndex, kind, cancelByDefault), title, owner);
    public static bool Confirm(string title, string message, string primary, string close, Window? owner = null,
        bool cancelByDefault = false) => Show(title, message, [primary, close], 0, owner,
        DialogKind.Question, cancelByDefault) == 0;
    public static void Info(string title, string message, string ok, Window? owner = null) =>
        Show(title, message, [ok], 0, owner, DialogKind.Information);
    /// <summary>
    /// Retry is the second button and the primary one, so the result is true only for index 1.
    /// </summary>
    public static bool OfferRetry(string title, string message, string close, Window? owner = null) =>
        Show(title, message, [close, Strings.Retry], 1, owner, DialogKind.Warning) == 1;

    /// <summary>
    /// True only when Retry is chosen, and that button exists only when canRetry is set; otherwise
    /// the single Ok button at index 0 gives false.
    /// </summary>
    public static bool Error(string message, string details, Window? owner = null, bool canRetry = false,
        string? title = null) => ShowModal(ErrorWindow(message, details, canRetry, title),
            title ?? Strings.ErrorTitle, owner) == RetryChoice;
    public static bool ConfirmStop(bool update, bool hasPrevious, Window? owner) =>
        ShowModal(StopWindow(update, hasPrevious), Strings.StopTitle(update), owner) == StopChoice;
    /// <summary>
    /// The primary index is 1, so the default button is Continue, while Stop (index 0) ends the
    /// install.
    /// </summary>
    public static DialogWindow StopWindow(bool update, bool hasPrevious) => new(Strings.StopTitle(update),
        Strings.CancelInstallBody(hasPrevious), [Strings.StopInstall, Strings.ContinueInstall], 1,
        DialogKind.Warning, false, null, true);
    public static bool ConfirmWsusBypass(Window owner) =>
        ShowModal(WsusConsentWindow(), Strings.WsusConsentTitle, owner) == AllowChoice;
    public static DialogWindow WsusConsentWindow() => new(Strings.WsusConsentTitle, Strings.WsusConsentBody,
        [Strings.Allow, Strings.Skip], 1, DialogKind.Question, false, null, true);
    public static bool ConfirmCloseApp(Window owner) =>
        ShowModal(CloseAppWindow(), Strings.CloseAppConfirmTitle, owner) == CloseAppChoice;
    public static DialogWindow CloseAppWindow() => new(Strings.CloseAppConfirmTitle, Strings.CloseAppConfirm,
        [Strings.CloseApp, Strings.Cancel], 1, DialogKind.Question, false, null, true);
    public static bool ContinueOnWindows10() => ShowModal(Windows10Window(), Strings.Windows10Title, null) == Windows10Continue;
    public static DialogWindow Windows10Window() => new(Strings.Windows10Title, Strings.Windows10Body,
        [Strings.ContinueAnyway, Strings.CloseWindow], 0, DialogKind.Warning);
    /// <summary>
    /// Adds the log path hint to the message. The copy link joins the message and the details with
    /// a blank line between them.
    /// </summary>
    public static DialogWindow ErrorWindow(string message, string details, bool canRetry,
        string? title = null) => new(title ?? Strings.ErrorTitle, message + Strings.LogHint(InstallLog.Path),
        canRetry ? [Strings.CloseWindow, Strings.Retry] : [Strings.Ok], canRetry ? 1 : 0,
        DialogKind.Warning, links:
        [
            new DialogLink(Strings.CopyDetails, () => CopyDetails(message + Environment.NewLine + Environment.NewLine + details), Strings.Copied),
            new DialogLink(Strings.OpenLogFolder, () => { OpenLogFolder(); return true; }),
        ]);

    public static bool CopyDetails(string text)
    {
        try
        {
            // The clipboard receives the text, the log path and InstallLog.Tail(80). If the
            // clipboard is unavailable, the failure is logged and false is returned.
            Clipboard.SetText(text + Environment.NewLine + Environment.NewLine + InstallLog.Path + Environment.NewLine + InstallLog.Tail(80));
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            InstallLog.Write("Schowek niedostepny: " + ex.Message);
            return false;
        }
    }

    public static void OpenLogFolder()
    {
        // Explorer's /select opens the log folder with the log file highlighted; the path is
        // quoted to allow spaces.
        var start = new System.Diagnostics.ProcessStartInfo(SystemTools.Explorer, $"/select,\"{InstallLog.Path}\"")
        {
            UseShellExecute = false,
        };
        System.Diagnostics.Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// An owner is used only once it is loaded. Without one, the dialog stands alone: it is centred
    /// on screen, titled, shown in the taskbar, kept topmost and activated once rendered, so it
    /// does not stay hidden behind other windows.
    /// </summary>
    static int ShowModal(DialogWindow dialog, string title, Window? owner)
    {
        if (owner is { IsLoaded: true })
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Title = title;
            dialog.ShowInTaskbar = true;
            dialog.Topmost = true;
            dialog.ContentRendered += (_, _) => dialog.Activate();
        }
        dialog.ShowDialog();
        return dialog.Result;
    }
}
