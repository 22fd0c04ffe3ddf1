/*
 * Shows where the licence stands, takes a key to activate, and offers an update to install when
 * one is pending. The constructor builds the layout once and wires two async buttons. Render reads
 * the state from the static Licensing class and sets the label, the notice about lost shortcuts,
 * and whether the Update section shows. It runs each time the page is shown and again after a
 * successful activation. Messages go to the shared _note through Say, and Shown clears the note
 * before rendering.
 */
using System.Windows;
using System.Windows.Controls;
using Mint.Client;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>The licence: where the trial stands, a key to enter, and an update to install.</summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    private readonly TextBlock _label = Kit.T("", 20, null, true);
    /// <summary>
    /// Shown only while Licensing.Full is false; Render collapses it otherwise.
    /// </summary>
    private readonly TextBlock _locked = Kit.T("Swatch's shortcuts have been given back to Windows. Your palettes are kept, and you can still export them from the tray icon: right-click it and choose Export my palettes.", 12.5, Kit.Dim, wrap: true);
    private readonly TextBox _key = Kit.Input(360);
    private readonly TextBlock _update = Kit.T("", 13, Kit.Fg);
    /// <summary>
    /// Assigned inside the Content expression in the constructor, so that Render can collapse the
    /// whole Update section when nothing is pending.
    /// </summary>
    private readonly UIElement _updateSection;
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, wrap: true);

    public LicencePage()
    {
        var activate = Kit.Btn("Activate", async () =>
        {
            var key = _key.Text.Trim();
            // A blank key, or one of spaces only, is refused here without asking the client.
            if (key.Length == 0) { Say("Enter your licence key first.", true); return; }
            try
            {
                // A refusal shows the client's own message unchanged, since that message is meant
                // for the user; any other failure gets a prefix explaining that the check itself
                // failed.
                await Licensing.Client.ActivateAsync(key);
                // CheckLock reads the licence the client stored and unlocks the shortcuts.
                App.CheckLock();
                Say("Thank you: this copy of Swatch is licensed.");
                Render();
            }
            catch (MintRefusedException e) { Say(e.Message, true); }
            catch (Exception e) { Say("The key could not be checked: " + e.Message, true); }
        });

        var install = Kit.Btn("Install", async () =>
        {
            // With no pending update the click does nothing; Render normally keeps the section
            // hidden in that case anyway.
            if (Licensing.PendingUpdate is not { } update) return;
            try
            {
                await Licensing.Client.InstallAsync(update);
                // The installer replaces the program, so Swatch gets out of its way.
                App.QuitForUpdate();
            }
            catch (Exception e) { Say("The update could not be installed: " + e.Message, true); }
        });

        Content = Kit.Stack(14,
            Kit.Titled("This copy", Kit.Stack(8, _label, _locked)),
            Kit.Titled("Licence key", Kit.Stack(12,
                Kit.Field("Key", _key, "The key comes with your purchase."),
                Kit.Flow(activate))),
            _updateSection = Kit.Titled("Update", Kit.Stack(12, _update, Kit.Flow(install))),
            _note);
    }

    private void Say(string text, bool problem = false) => Kit.Say(_note, text, problem);

    public override void Shown()
    {
        // Clears a message left from an earlier visit, so an old error does not greet the user.
        _note.Text = "";
        Render();
    }

    private void Render()
    {
        _label.Text = Licensing.ShortLabel(Licensing.Status);
        _locked.Visibility = Licensing.Full ? Visibility.Collapsed : Visibility.Visible;
        var update = Licensing.PendingUpdate;
        _updateSection.Visibility = update == null ? Visibility.Collapsed : Visibility.Visible;
        // The text is set only when an update exists; while the section is collapsed, any older
        // text stays but cannot be seen.
        if (update != null) _update.Text = "Swatch " + update.Version + " is available.";
    }
}
