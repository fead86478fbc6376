/*
 * Copies a distribution update model's state into an immutable record with value equality, so the
 * view holds a snapshot that later model changes cannot alter.
 */
using System;
using EVVETEC.Application.Updates;
using EVVETEC.Shared.Models;
namespace EVVETEC.Launcher.WinUI.Presentation.Views;
internal sealed record UpdatePresentation(DistributionStage Stage, string Message, double? Percentage, LauncherDistributionManifest? Manifest, bool Mandatory, bool Busy, bool CanApply, DateTimeOffset? LastCheck, string LastOutcome)
{
    /// <summary>
    /// Arguments are positional, so the order must match the record's parameters; several share a
    /// type, such as Mandatory, Busy and CanApply, and a swap would still compile.
    /// </summary>
    internal static UpdatePresentation From(DistributionUpdateModel model)
    {
        return new(model.Stage, model.Message, model.Percentage, model.Manifest, model.Mandatory, model.Busy, model.CanApply, model.LastCheck, model.LastOutcome);
    }
}
