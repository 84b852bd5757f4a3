/*
 * Picks the DataTemplate a modal host shows, keyed by a ModalType value. Each modal kind has its
 * own settable template property, and SelectTemplate maps the bound item to one of them. An item
 * that is not a ModalType, an enum value without a case, or a template left unset all yield null.
 */
using System.Windows;
using System.Windows.Controls;
using BrabeVio.Models;

namespace BrabeVio.Helpers;

public class ModalTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Each template stays null until it is set, so SelectTemplate returns null for that modal kind
    /// until then.
    /// </summary>
    public DataTemplate? UpdatePromptTemplate { get; set; }
    public DataTemplate? CancelConfirmTemplate { get; set; }
    public DataTemplate? OverwriteConfirmTemplate { get; set; }
    public DataTemplate? LargeRedownloadConfirmTemplate { get; set; }
    public DataTemplate? OnboardingTemplate { get; set; }
    public DataTemplate? AboutTemplate { get; set; }
    public DataTemplate? ChangelogTemplate { get; set; }
    public DataTemplate? InstallDialogTemplate { get; set; }
    public DataTemplate? VerifyingInstallTemplate { get; set; }
    public DataTemplate? ResetAppTemplate { get; set; }
    public DataTemplate? LogoutConfirmTemplate { get; set; }
    public DataTemplate? ExitConfirmTemplate { get; set; }
    public DataTemplate? LogTemplate { get; set; }
    public DataTemplate? UninstallGameTemplate { get; set; }
    public DataTemplate? UpscaleClipsTemplate { get; set; }
    public DataTemplate? RemoveUpscaleTemplate { get; set; }
    public DataTemplate? SignInTemplate { get; set; }
    public DataTemplate? UnsupportedDiscTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        // Anything other than a ModalType, null included, gets no template.
        if (item is not ModalType type)
            return null;

        // Each ModalType maps to its same-named property. A value added to the enum without an arm
        // here falls through to null.
        return type switch
        {
            ModalType.Log => LogTemplate,
            ModalType.UninstallGame => UninstallGameTemplate,
            ModalType.UpscaleClips => UpscaleClipsTemplate,
            ModalType.RemoveUpscale => RemoveUpscaleTemplate,
            ModalType.UpdatePrompt => UpdatePromptTemplate,
            ModalType.CancelConfirm => CancelConfirmTemplate,
            ModalType.OverwriteConfirm => OverwriteConfirmTemplate,
            ModalType.LargeRedownloadConfirm => LargeRedownloadConfirmTemplate,
            ModalType.Onboarding => OnboardingTemplate,
            ModalType.About => AboutTemplate,
            ModalType.Changelog => ChangelogTemplate,
            ModalType.InstallDialog => InstallDialogTemplate,
            ModalType.VerifyingInstall => VerifyingInstallTemplate,
            ModalType.ResetApp => ResetAppTemplate,
            ModalType.LogoutConfirm => LogoutConfirmTemplate,
            ModalType.ExitConfirm => ExitConfirmTemplate,
            ModalType.SignIn => SignInTemplate,
            ModalType.UnsupportedDisc => UnsupportedDiscTemplate,
            _ => null,
        };
    }
}
