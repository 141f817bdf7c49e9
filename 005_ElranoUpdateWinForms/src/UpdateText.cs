/*
 * Supplies the localized wording of the update dialog. For reduces a language tag to its primary
 * subtag and returns a German, French or English set, with English for anything else; Heading then
 * turns a view state into a status line and Failure turns a download failure kind into an
 * explanation.
 */
using Elrano.Update.Client;

namespace Elrano.Update.WinForms;

/// <summary>
/// Each instance is one language's complete wording; States must list exactly one heading per
/// ViewState, in the enum's declaration order, because Heading indexes it by the state's numeric
/// value.
/// </summary>
internal sealed record UpdateText(string Title, string Installed, string Available, string Notes, string Size, string Restart,
    string Later, string UpdateNow, string Cancel, string Close, string[] States, string Trust, string Integrity,
    string Transport, string Storage, string Launch, string KeepUsing)
{
    /// <summary>
    /// The cast gives the enum's ordinal, so ViewState.Verifying (4) reads the fifth entry,
    /// "Verifying update" in English; a shorter array throws IndexOutOfRangeException.
    /// </summary>
    public string Heading(ViewState state) => States[(int)state];
    /// <summary>
    /// Only InvalidOffer, Integrity and Transport get their own messages; a null failure or any
    /// other value falls through to the Storage text.
    /// </summary>
    public string Failure(UpdateDownloadFailure? failure) => failure switch
    { UpdateDownloadFailure.InvalidOffer => Trust, UpdateDownloadFailure.Integrity => Integrity,
      UpdateDownloadFailure.Transport => Transport, _ => Storage };

    /// <summary>
    /// Splitting on both '-' and '_' accepts either separator: "de-AT" and "DE_ch" both become
    /// "de", while "pt-BR" or an empty string matches no case and gets English.
    /// </summary>
    public static UpdateText For(string language) => language.Split('-', '_')[0].ToLowerInvariant() switch
    {
        "de" => new UpdateText("Software-Update", "Installierte Version", "Verfügbare Version", "Neuerungen",
            "Downloadgröße", "Die Anwendung wird geschlossen und nach erfolgreicher Installation automatisch neu gestartet.",
            "Später", "Jetzt aktualisieren", "Abbrechen", "Schließen", ["Suche nach Updates", "Sie sind auf dem neuesten Stand",
            "Eine neue Version ist verfügbar", "Update wird heruntergeladen", "Update wird geprüft", "Installation wird vorbereitet",
            "Update abgebrochen", "Update fehlgeschlagen", "Update-Dienst nicht erreichbar", "Version zurückgezogen"],
            "Das Update konnte nicht authentifiziert werden.", "Die Installer-Prüfung ist fehlgeschlagen.",
            "Der Download konnte nicht abgeschlossen werden.", "Der Installer konnte nicht gespeichert oder gelesen werden.",
            "Der Installer konnte nicht gestartet werden.", "Sie können die installierte Version weiterhin verwenden."),
        "fr" => new UpdateText("Mise à jour du logiciel", "Version installée", "Version disponible", "Nouveautés",
            "Taille du téléchargement", "L'application se fermera et redémarrera automatiquement une fois l'installation terminée avec succès.",
            "Plus tard", "Mettre à jour maintenant", "Annuler", "Fermer", ["Recherche de mises à jour", "Vous êtes à jour",
            "Une nouvelle version est disponible", "Téléchargement de la mise à jour", "Vérification de la mise à jour",
            "Préparation de l'installation", "Mise à jour annulée", "La mise à jour a échoué", "Service de mise à jour indisponible",
            "Version retirée"], "La mise à jour n'a pas pu être authentifiée.", "Le programme d'installation n'a pas passé la vérification.",
            "Le téléchargement n'a pas pu aboutir.", "Le programme d'installation n'a pas pu être enregistré ou lu.",
            "Le programme d'installation n'a pas pu démarrer.", "Vous pouvez continuer à utiliser la version installée."),
        _ => new UpdateText("Software Update", "Installed version", "Available version", "What's new", "Download size",
            "The application will close and restart automatically after successful installation.", "Later", "Update now", "Cancel", "Close",
            ["Checking for updates", "You're up to date", "A new version is available", "Downloading update",
            "Verifying update", "Preparing installation", "Update cancelled", "Update failed", "Update service unavailable",
            "Release withdrawn"], "The update could not be authenticated.", "The installer did not pass verification.",
            "The download could not be completed.", "The installer could not be saved or read.",
            "The installer could not be started.", "You can continue using the installed version.")
    };
}
