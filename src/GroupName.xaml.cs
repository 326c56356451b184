/*
 * Shows a modal dialog that asks for a group name, either a new one or a rename of OldName. The
 * constructor fills the text box with the old name or a numbered default, copies the owner page's
 * XamlRoot and theme, and binds the dialog to itself. When the primary button is clicked, the name
 * is checked for being empty, its length and case-insensitive duplicates in GRPList. A valid name
 * is stored in Group and the dialog closes. Otherwise an error flyout shows for three seconds and
 * closing is cancelled, so Group stays empty if the user then uses the close button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using WinUILibrary;
using static MediaViewer.Properties.Settings;

namespace MediaViewer;
public sealed partial class GroupName : ContentDialog
{
    const int MAXLENGTH = 64;
    public string Group { get; private set; } = string.Empty;
    public string ErrMsg { get; private set; } = string.Empty;
    public string OldName { get; private set; } = string.Empty;
    public string T_Enter { get; private set; } = string.Empty;
    public string T_Group {
        get => Lang.GetResource("T_Group");
    }
    public string T_Close {
        get => Lang.GetResource("T_Close");
    }

    /// <summary>
    /// ƒRƒ“ƒXƒgƒ‰ƒNƒ^[
    /// </summary>
    /// <param name="owner">ƒI[ƒi[‚ÌƒLƒƒƒ“ƒoƒX</param>
    /// <param name="old">•ÒW‚·‚éŒÃ‚¢ƒOƒ‹[ƒv–¼‚ª‚ ‚ê‚Î“n‚·</param>
    public GroupName(Page owner,string old = "") {
        InitializeComponent();
        Opened += GroupName_Opened;
        Closing += GroupName_Closing;
        OldName = old;

        // ƒTƒuƒ^ƒCƒgƒ‹‚ÌÝ’è\
        T_Enter = string.IsNullOrEmpty(old) ? Lang.GetResource("T_Enter") : Lang.GetResource("T_Update");
        // With three groups in GRPList the default is "Group4"; its uniqueness is checked only on
        // click.
        name.Text = string.IsNullOrEmpty(old) ? $"Group{GRPList.Count + 1}" : old;
        name.SelectAll();

        // ƒ_ƒCƒAƒƒOƒXƒ^ƒCƒ‹Ý’è
        var content = owner.Content as FrameworkElement;
        // A null owner content leaves XamlRoot null, and the theme is then not copied.
        XamlRoot = content?.XamlRoot;
        if (content is not null) {
            RequestedTheme = content.ActualTheme;
        }

        // ƒoƒCƒ“ƒhƒCƒ“ƒOˆ—
        DataContext = this;
        CornerRadius = new CornerRadius(8);
        Title = T_Group;
		PrimaryButtonText = T_Enter;
		CloseButtonText = T_Close;

        PrimaryButtonClick += GroupName_PrimaryButtonClick;
        DefaultButton = ContentDialogButton.Primary;
    }

    private void GroupName_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args) {
    }

    private void GroupName_Closing(ContentDialog sender, ContentDialogClosingEventArgs args) {
    }

    /// <summary>
    /// OKƒ{ƒ^ƒ“ƒ^ƒbƒNˆ—
    /// </summary>
    private void GroupName_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args) {// OKŽž
        string errMsg = string.Empty;
        if (string.IsNullOrEmpty(name.Text)) {
            errMsg = Lang.GetResource("W_GRPName");
        }
        else if (MAXLENGTH < name.Text.Length) {
            // A name of 65 characters is rejected, while one of exactly 64 passes.
            errMsg = Lang.GetResource("W_GRPLength");
        }
        else if (string.IsNullOrEmpty(OldName)) {
            // V‹K
            if (0 <= GRPList.FindIndex(n => n.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase))) {
                errMsg = Lang.GetResource("W_SameName");
            }
        }
		else if (!name.Text.Equals(OldName, StringComparison.OrdinalIgnoreCase)
			&& 0 <= GRPList.FindIndex(n => n.Name.Equals(name.Text, StringComparison.OrdinalIgnoreCase))) {
			// When renaming, a name that differs from OldName only in case skips the duplicate
			// search.
			errMsg = Lang.GetResource("W_SameName");
		}

        if (string.IsNullOrEmpty(errMsg)) {
            Group = name.Text;
            return;
        }
        ErrMsg = errMsg;
        // ErrMsg is set before the flyout from Resources is attached to the text box and shown.
        FlyoutBase.SetAttachedFlyout(name, (FlyoutBase)Resources["ErrorFlyout"]);
        FlyoutBase.ShowAttachedFlyout(name);
        // Every failed click starts its own timer, and each timer stops itself after hiding the
        // flyout once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
        timer.Start();
        timer.Tick += (s, a) => {   //ŽžŠÔŒo‰ß‚Åclose
            timer.Stop();
            FlyoutBase.GetAttachedFlyout(name).Hide();
        };
        // This keeps the dialog open so the user can correct the name.
        args.Cancel = true;
    }
}
