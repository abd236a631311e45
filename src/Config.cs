namespace TalriZa
{
    /// <summary>Feste Programmdaten: Version, Tipps, Downloads, Windows-Ordner und -Tools</summary>
    static class Config
    {
        public const string Version = "1.6.2";

        public static readonly string[] Tips =
        {
            "Speichern Sie wichtige Dateien regelmäßig zusätzlich auf einer externen Festplatte.",
            "Windows-Taste + L sperrt den PC, wenn Sie den Platz verlassen.",
            "Öffnen Sie keine unerwarteten E-Mail-Anhänge – auch nicht von bekannten Absendern.",
            "Ein Neustart pro Woche hält Windows schnell und spielt Updates ein.",
            "Mit Windows-Taste + V holen Sie frühere Einträge der Zwischenablage zurück.",
            "Langsamer PC? Unter „Wartung“ räumt „PC aufräumen“ Temp-Dateien und Papierkorb auf.",
        };

        /// <summary>{ Titel, Adresse } – Dateien vom eigenen Server</summary>
        public static readonly string[][] Downloads =
        {
            new[] { "Fernwartung", "https://talriza.example/downloads/On-Demand-Assist.exe" },
            new[] { "Handbuch (PDF)", "https://talriza.example/downloads/TalriZa-Handbuch.pdf" },
            new[] { "Druckertreiber", "https://talriza.example/downloads/Druckertreiber.zip" },
            new[] { "7-Zip", "https://talriza.example/downloads/7z-x64.exe" },
            new[] { "PDF-Reader", "https://talriza.example/downloads/PDF-Reader-Setup.exe" },
            new[] { "VLC Player", "https://talriza.example/downloads/vlc-win64.exe" },
        };

        /// <summary>{ Titel, was explorer.exe öffnet, Symbol }</summary>
        public static readonly string[][] WinFolders =
        {
            new[] { "Dokumente", "shell:Personal", "list" },
            new[] { "Downloads", "shell:Downloads", "download" },
            new[] { "Desktop", "shell:Desktop", "monitor" },
            new[] { "Bilder", "shell:My Pictures", "monitor" },
            new[] { "Autostart", "shell:Startup", "rocket" },
            new[] { "Netzwerk", "shell:NetworkPlacesFolder", "network" },
        };

        /// <summary>{ Titel, Programm, Argumente, Symbol }</summary>
        public static readonly string[][] WinTools =
        {
            new[] { "Task-Manager", "taskmgr.exe", "", "pulse" },
            new[] { "Systemsteuerung", "control.exe", "", "gear" },
            new[] { "Geräte-Manager", "mmc.exe", "devmgmt.msc", "gear" },
            new[] { "Datenträger", "mmc.exe", "diskmgmt.msc", "list" },
            new[] { "Ressourcen", "resmon.exe", "", "pulse" },
            new[] { "System-Info", "msinfo32.exe", "", "monitor" },
        };
    }
}
