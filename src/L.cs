/*
 * Supplies the mod's player-facing texts in English or German. The private De flag picks the
 * language from Plugin.Language. Each member is either an expression-bodied property or a small
 * method that puts numbers and names into a sentence, so a caller gets a fresh string on every
 * read. That means a change of the language setting shows up on the next read. The ability members
 * map an AbilityType to a name, a description or a warning for hiders, and each has a fallback for
 * values it does not list.
 */
using System;

namespace HideAndSeekMonster
{
    /// <summary>Language of the texts.</summary>
    internal enum UiLanguage { English, Deutsch }

    /// <summary>Texts (German + English).</summary>
    internal static class L
    {
        /// <summary>
        /// Only Deutsch switches to German; English and any other value, including an undefined
        /// cast of the enum, give the English text.
        /// </summary>
        private static bool De => Plugin.Language.Value == UiLanguage.Deutsch;

        /// <summary>
        /// Has no De check, so the title reads the same in both languages.
        /// </summary>
        public static string MenuTitle => "Hide & Seek – Monster";
        public static string HostOnly => De ? "Nur der Host kann eine Runde starten." : "Only the host can start a round.";
        public static string OnlyInLevel => De ? "Runden können nur in einem Level gestartet werden." : "Rounds can only be started inside a level.";
        public static string ChooseSeeker => De ? "Wer ist der Seeker (Monster)?" : "Who is the seeker (monster)?";
        public static string Random => De ? "Zufällig" : "Random";
        public static string HideTime => De ? "Versteckzeit" : "Hide time";
        public static string RoundTime => De ? "Suchzeit" : "Hunt time";
        public static string KillRange => De ? "Fangreichweite" : "Kill range";
        public static string SeekerSpeed => De ? "Monster-Tempo" : "Monster speed";
        public static string DisableEnemies => De ? "Normale Gegner deaktivieren" : "Disable normal enemies";
        public static string Invincible => De ? "Monster unverwundbar" : "Monster invincible";
        public static string Blind => De ? "Monster beim Verstecken blind" : "Blind monster while hiding";
        public static string ChooseMonster => De ? "Welches Monster?" : "Which monster?";
        /// <summary>
        /// Both branches wrap the whole sentence in parentheses, so a caller can show it as a side
        /// note without adding any.
        /// </summary>
        public static string NoMonsters => De ? "(Keine Monster gefunden – eigenes Monster wird benutzt)" : "(No monsters found – custom monster is used)";
        public static string AttackRange => De ? "Angriffsreichweite" : "Attack range";
        public static string MonsterSize => De ? "Monstergröße" : "Monster size";

        public static string TestMode => De ? "Testmodus (alleine testen)" : "Test mode (solo testing)";
        public static string TestModeHint => De ? "Du wirst das Monster, Trainingspuppen sind die Hider." : "You become the monster, training dummies are the hiders.";
        public static string TestModeTitle => De ? "=== TESTMODUS ===" : "=== TEST MODE ===";
        /// <summary>
        /// The \n separators make this a four-line block with one key per line. The key names are
        /// fixed here and not passed in, unlike MenuHint and SeekerControls, which take the key
        /// text as an argument.
        /// </summary>
        public static string TestKeys => De ? "F9 = nächstes Monster (Shift+F9 = vorheriges)\nF10 = Puppe vor dir spawnen\nF11 = diese Anzeige ein/aus\nF8 = Menü (Runde abbrechen)" : "F9 = next monster (Shift+F9 = previous)\nF10 = spawn dummy in front of you\nF11 = toggle this overlay\nF8 = menu (abort round)";
        /// <summary>
        /// The {dist:0.0} format rounds to one decimal, so 2.349 shows as "2.3m". The decimal
        /// separator follows the current thread culture, not UiLanguage.
        /// </summary>
        public static string AttackHit(string name, float dist) => De ? $"TREFFER {name} ({dist:0.0}m)" : $"HIT {name} ({dist:0.0}m)";
        /// <summary>
        /// The angle is formatted without decimals, so 71.6 shows as "72°". The "max ~70°" is fixed
        /// text and is not computed from any argument.
        /// </summary>
        public static string AttackMiss(string name, float dist, float angle, float range) => De
            ? $"verfehlt – nächste Puppe {name}: {dist:0.0}m (Reichweite {range:0.0}m), Winkel {angle:0}° (max ~70°)"
            : $"missed – nearest {name}: {dist:0.0}m (range {range:0.0}m), angle {angle:0}° (max ~70°)";
        public static string AttackMissNoTarget => De ? "verfehlt – keine Puppen mehr" : "missed – no dummies left";

        public static string RoarBanner => De ? "BRÜLLEN!" : "ROAR!";
        public static string NoSpecial => De ? "Dieses Monster hat keine Spezialfähigkeit." : "This monster has no special ability.";
        /// <summary>
        /// The cd text is appended straight after "Laser" with no space, so the caller supplies any
        /// separator. Both branches produce the same string.
        /// </summary>
        public static string LaserControl(string key, string cd) => De ? $"   [{key}] Laser{cd}" : $"   [{key}] Laser{cd}";
        public static string LaserHit(string name) => De ? "LASER traf " + name : "LASER hit " + name;

        public static string SeekerChooses => De ? "Seeker wählt sein Monster selbst" : "Seeker picks their own monster";
        public static string ChooseYourMonster => De ? "Wähle dein Monster" : "Choose your monster";
        /// <summary>
        /// The seconds are printed exactly as passed, so a caller that wants whole seconds must
        /// round before calling.
        /// </summary>
        public static string ChoiceHint(int s) => De
            ? $"Die anderen verstecken sich noch {s}s – such dir aus, was du sein willst:"
            : $"The others are hiding for {s}s – pick what you want to be:";
        public static string Current(string name) => De ? "Aktuell: " + name : "Current: " + name;
        public static string Done => De ? "Fertig" : "Done";

        public static string ScoreTitle => De ? "Punkte" : "Scores";
        public static string NoScores => De ? "(noch keine Runde gewertet)" : "(no scored round yet)";
        public static string ResetScores => De ? "Punkte zurücksetzen" : "Reset scores";
        public static string SeekerWord => De ? "Monster" : "monster";
        /// <summary>
        /// The name is joined with +, so a null name simply leaves the parentheses empty.
        /// </summary>
        public static string MonsterDied(string name) => De
            ? "Das Monster (" + name + ") ist tot – die Hider gewinnen!"
            : "The monster (" + name + ") is dead – the hiders win!";
        public static string ReopenChoice => De ? "[C] Monster ändern" : "[C] change monster";
        public static string SpecialLaser => De ? "Spezial: Laser" : "Special: laser";
        public static string BasicAbilities => De ? "Angriff · Brüllen" : "Attack · roar";
        public static string YouAre => De ? "DU BIST" : "YOU ARE";
        public static string Abilities => De ? "Fähigkeiten" : "Abilities";
        public static string AbilityAttack => De ? "Angreifen (Sprung nach vorn, tötet Hider vor dir)" : "Attack (lunge, kills hiders in front of you)";
        public static string AbilityRoar => De ? "Echo-Brüllen (zeigt die Richtung von Hidern in 15 m)" : "Echo roar (shows the direction of hiders within 15 m)";
        public static string AbilityLaser => De ? "Laser (tötet alles im Strahl)" : "Laser (kills everything in the beam)";
        public static string AbilityView => De ? "Kamera wechseln" : "Switch camera";
        public static string NoSpecialShort => De ? "keine Spezialfähigkeit" : "no special ability";

        public static string ChoiceInfo => De
            ? "Die anderen sehen dich sofort als dieses Monster. Du kannst wechseln, bis die Jagd beginnt. Berühren tötet ebenfalls."
            : "The others see you as this monster right away. You can switch until the hunt starts. Touching kills as well.";
        public static string RandomMonster => De ? "Zufälliges Monster" : "Random monster";
        /// <summary>
        /// Laser has the same name in both languages. Any AbilityType not listed here, such as a
        /// default or new value, gives "-".
        /// </summary>
        public static string AbilityName(AbilityType a) => a switch
        {
            AbilityType.Laser => "Laser",
            AbilityType.Shot => De ? "Schuss" : "Shot",
            AbilityType.Sprint => De ? "Sprint" : "Sprint",
            AbilityType.Leap => De ? "Sprungangriff" : "Leap attack",
            AbilityType.Reveal => De ? "Röntgenblick" : "X-ray vision",
            AbilityType.Throw => De ? "Wurf" : "Throw",
            AbilityType.Shockwave => De ? "Schockwelle" : "Shockwave",
            _ => "-"
        };
        /// <summary>
        /// The durations and radii in these sentences are fixed text only; no argument feeds them.
        /// Unlisted values return an empty string.
        /// </summary>
        public static string AbilityDescription(AbilityType a) => a switch
        {
            AbilityType.Laser => De ? "Feuert 3 s einen Laser. Alles im Strahl stirbt, Wände blocken ihn." : "Fires a laser for 3 s. Everything in the beam dies, walls block it.",
            AbilityType.Shot => De ? "Ein Schuss auf große Entfernung. Tötet den ersten Hider in der Schusslinie." : "One long-range shot. Kills the first hider in the line of fire.",
            AbilityType.Sprint => De ? "3 s extrem schnell." : "Extremely fast for 3 s.",
            AbilityType.Leap => De ? "Weiter Sprung nach vorn. Wer dabei berührt wird, stirbt." : "Big jump forward. Anyone touched during the jump dies.",
            AbilityType.Reveal => De ? "5 s lang siehst du alle Hider durch Wände." : "See all hiders through walls for 5 s.",
            AbilityType.Throw => De ? "Wirft ein Geschoss im Bogen. Tötet beim Treffer." : "Throws a projectile in an arc. Kills on hit.",
            AbilityType.Shockwave => De ? "Hider in 10 m Umkreis werden 2,5 s stark verlangsamt." : "Hiders within 10 m are heavily slowed for 2.5 s.",
            _ => ""
        };
        /// <summary>
        /// Only Sprint, Reveal, Shockwave and Leap have a warning. Laser, Shot, Throw and any other
        /// value return "", which a caller can test with string.IsNullOrEmpty before showing
        /// anything.
        /// </summary>
        public static string AbilityUsedByMonster(AbilityType a) => a switch
        {
            AbilityType.Sprint => De ? "Das Monster sprintet!" : "The monster is sprinting!",
            AbilityType.Reveal => De ? "Das Monster sieht dich durch Wände!" : "The monster sees you through walls!",
            AbilityType.Shockwave => De ? "SCHOCKWELLE!" : "SHOCKWAVE!",
            AbilityType.Leap => De ? "Das Monster springt!" : "The monster leaps!",
            _ => ""
        };
        public static string Stunned => De ? "Betäubt!" : "Stunned!";
        public static string Ready => De ? "bereit" : "ready";
        public static string Special => De ? "Spezial" : "Special";
        public static string Attack => De ? "Angriff" : "Attack";
        /// <summary>
        /// Returns "Echo" in both languages, which matches the "ECHO:" prefix of EchoFound and
        /// EchoNothing.
        /// </summary>
        public static string Roar => De ? "Echo" : "Echo";

        /// <summary>
        /// The English text uses "hider(s)", so no plural choice is needed: n = 1 gives "ECHO: 1
        /// hider(s) nearby".
        /// </summary>
        public static string EchoFound(int n) => De ? $"ECHO: {n} Hider in der Nähe" : $"ECHO: {n} hider(s) nearby";
        public static string EchoNothing => De ? "ECHO: niemand in der Nähe" : "ECHO: nobody nearby";
        public static string Echoed => De ? "GEORTET! Das Monster weiß, in welcher Richtung du bist." : "ECHOED! The monster knows which direction you're in.";
        public static string Camera => De ? "Kamera" : "Camera";
        /// <summary>
        /// The two branches differ only in the capital letter of "special".
        /// </summary>
        public static string MonsterSpecialInfo(string monster, string special) => De
            ? monster + " – Spezial: " + special
            : monster + " – special: " + special;

        public static string ChooseSeekerShort => De ? "Seeker" : "Seeker";
        public static string You => De ? "du" : "you";
        public static string StartMonsterHint => De
            ? "Der Seeker sucht sich sein Monster in der Versteckphase aus. Hier wählst du nur, womit er startet."
            : "The seeker picks their monster during the hiding phase. This only sets the starting monster.";
        public static string FixedMonsterHint => De ? "Der Seeker wird genau dieses Monster." : "The seeker becomes exactly this monster.";
        public static string RandomMonsterHint => De ? "Überraschung" : "Surprise";
        public static string Rules => De ? "Regeln" : "Rules";
        public static string CanGrab => De ? "Monster kann greifen (Türen öffnen)" : "Monster can grab (open doors)";
        /// <summary>
        /// On and Off take no boolean; the caller picks which label to show.
        /// </summary>
        public static string On => De ? "AN" : "ON";
        public static string Off => De ? "AUS" : "OFF";

        public static string Start => De ? "Runde starten" : "Start round";
        public static string Abort => De ? "Runde abbrechen" : "Abort round";
        public static string Close => De ? "Schließen" : "Close";

        /// <summary>
        /// The minimum of 2 is written into the text and is not taken from a parameter.
        /// </summary>
        public static string NotEnoughPlayers => De ? "Mindestens 2 lebende Spieler nötig." : "At least 2 living players are needed.";
        public static string RoundRunning => De ? "Eine Runde läuft gerade." : "A round is currently running.";
        public static string YouAreSeeker => De ? "DU BIST DAS MONSTER" : "YOU ARE THE MONSTER";
        public static string WaitForHiders(int s) => De ? $"Die anderen verstecken sich... {s}s" : $"The others are hiding... {s}s";
        /// <summary>
        /// The arguments fill the text in the order seeker, monster, seconds. The English branch
        /// puts "the" before the monster name and the German one does not.
        /// </summary>
        public static string HideNow(string seeker, string monster, int s) => De
            ? $"VERSTECK DICH! {seeker} ist {monster} – {s}s"
            : $"HIDE! {seeker} is the {monster} – {s}s";
        /// <summary>
        /// Each cooldown string sits straight after its label with no separator. For example, atk
        /// "LMB" and atkCd " (2s)" give "[LMB] Attack (2s)". The view key has no cooldown slot.
        /// </summary>
        public static string SeekerControls(string atk, string atkCd, string roar, string roarCd, string view) =>
            De
            ? $"[{atk}] Angreifen{atkCd}   [{roar}] Brüllen{roarCd}   [{view}] Kamera"
            : $"[{atk}] Attack{atkCd}   [{roar}] Roar{roarCd}   [{view}] Camera";
        public static string HuntStarted => De ? "Das Monster ist los!" : "The monster is loose!";
        /// <summary>
        /// The remaining seconds come first and the hider count second, e.g. Hunt(45, 2) gives
        /// "Hunt: 45s | Hiders left: 2".
        /// </summary>
        public static string Hunt(int s, int left) => De
            ? $"Jagd: {s}s | Übrige Hider: {left}"
            : $"Hunt: {s}s | Hiders left: {left}";
        public static string Hiding(int s) => De
            ? $"Verstecken: {s}s"
            : $"Hiding: {s}s";
        public static string Caught(string name) => De ? name + " wurde gefressen!" : name + " got eaten!";
        public static string SeekerWins(string name) => De ? name + " (Monster) hat gewonnen!" : name + " (monster) wins!";
        public static string HidersWin => De ? "Die Hider haben überlebt und gewonnen!" : "The hiders survived and win!";
        public static string Aborted => De ? "Runde abgebrochen." : "Round aborted.";
        /// <summary>
        /// The key text is shown inside brackets exactly as passed.
        /// </summary>
        public static string MenuHint(string key) => De
            ? $"[{key}] Hide & Seek Menü"
            : $"[{key}] Hide & Seek menu";
    }
}
