/*
 * Holds the release notes shown to the player as fixed data, newest first; Latest returns the
 * first entry, so that order is what makes it the most recent.
 */
namespace MySwarm.Meta;



/// <summary>
/// A plain record with public, unchecked fields, filled in by the initializer of All.
/// </summary>
public sealed class PatchNote
{
    /// <summary>
    /// Version, Date and Title are free display text: nothing here parses the date or compares
    /// versions, so any string is accepted.
    /// </summary>
    public string Version, Date, Title;
    /// <summary>
    /// Each element is one line of the note, kept in the order written; an empty array would simply
    /// give a note with a title and no lines.
    /// </summary>
    public string[] Lines;
}

public static class PatchNotes
{
    
    /// <summary>
    /// A new release must be inserted at index 0, above the existing entries, since Latest reads
    /// that slot and the rest stay in descending release order. The array is static readonly, so
    /// the reference is fixed but its elements can still be replaced at run time.
    /// </summary>
    public static readonly PatchNote[] All =
    {
        new() { Version = "0.8", Date = "10 décembre 2026", Title = "Accueil et missions du jour",
            Lines = new[] { "Nouvel écran d'accueil illustré.",
                "Missions du jour : trois défis par jour, payés en Éclats pour l'arbre de compétences.",
                "Une mission accomplie se récupère à l'accueil. Au changement de jour, rien ne se perd.",
                "Niveaux des héros : bonus propres à chaque héros, techniques aux niveaux 5 et 10.",
                "Évolutions refaites : 3 par arme, selon la stat montée au niveau 5 avec elle.",
                "Une stat ne fait évoluer qu'une arme. Une arme évoluée frappe 50 % plus fort.",
                "Icône pour chaque carte, guide des évolutions, inventaire de la run sur Échap.",
                "Notes de patch lisibles depuis l'accueil.",
                "Interface vérifiée en 4:3, 16:9, 21:9 et 32:9." } },
        new() { Version = "0.7", Date = "9 décembre 2026", Title = "Huit héros",
            Lines = new[] { "Trois nouveaux héros : la Calligraphe, l'Harmoniste et le Marionnettiste.",
                "Fusions : deux cartes au niveau 5 s'unissent en une carte légendaire.",
                "Techniques : deux par héros, liées à ses sorts.",
                "Bibliothèque : toutes les cartes, leurs chiffres, et un essai de chacune.",
                "Les sorts se lancent aussi à la souris depuis la barre du bas.",
                "Salon refait : chaque place montre le héros choisi par son joueur.",
                "Nouveaux modèles pour les huit héros.",
                "Ennemis refaits en bestioles de la terrasse." } },
        new() { Version = "0.6", Date = "9 décembre 2026", Title = "Cinq héros et terrasse céleste",
            Lines = new[] { "Écran de choix du héros.",
                "Quatre nouveaux héros : le Sabreur, l'Astromancienne, l'Invocatrice, le Danseur de vent.",
                "Nouvelle carte : la terrasse céleste au-dessus d'une mer de nuages.",
                "Caisses de bonus : aimant, vitesse, invincibilité, dégâts x2.",
                "Effets refaits en style anime.",
                "Musiques du menu, de la run et des boss." } },
        new() { Version = "0.5", Date = "8 décembre 2026", Title = "Multijoueur",
            Lines = new[] { "Jusqu'à 4 joueurs, en réseau local ou par Internet avec un code de salon.",
                "Expérience commune, choix de cartes attendus, réanimation des alliés.",
                "Courbe de difficulté adoucie.",
                "Options de confort : flashs adoucis, nombres de dégâts, palette pour daltoniens." } },
        new() { Version = "0.4", Date = "8 décembre 2026", Title = "Arbre de compétences",
            Lines = new[] { "Arbre de 24 nœuds, payé en Éclats gagnés en run.",
                "Aperçu chiffré de chaque nœud avant l'achat.",
                "Sauvegarde, options d'affichage et de son, touches réglables.",
                "Interface refaite : plaques peintes, minicarte, grande carte sur Tab.",
                "Cartes chiffrées, fiches de stats sur Tab, dégâts par origine au bilan." } },
        new() { Version = "0.3", Date = "8 décembre 2026", Title = "Élites et boss",
            Lines = new[] { "70 cartes, 8 armes automatiques, mutations et clés de voûte.",
                "Statuts élémentaires et réactions entre eux.",
                "Élites et leurs coffres, cinq nouveaux ennemis.",
                "Deux nouveaux boss : l'Oracle et les Jumeaux." } },
        new() { Version = "0.2", Date = "7 décembre 2026", Title = "Premier boss",
            Lines = new[] { "Sorts sur A, E et R, attaques ennemies annoncées au sol.",
                "Le Colosse attend à la vague 10.",
                "Modèles animés, rendu en aplats, interface de jeu." } },
        new() { Version = "0.1", Date = "7 décembre 2026", Title = "Première run",
            Lines = new[] { "Déplacement, tir automatique et dash.",
                "Hordes, expérience et cartes de montée de niveau." } },
    };

    /// <summary>
    /// Reads index 0 with no check; it relies on All holding at least one note, which the
    /// initializer here provides with eight entries.
    /// </summary>
    public static PatchNote Latest => All[0];
}
