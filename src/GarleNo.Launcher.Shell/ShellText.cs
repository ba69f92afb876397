using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Shell;

/// <summary>The window's shell action labels and background notice, per language.</summary>
/// <param name="Open">The "Open GarleNo" command.</param>
/// <param name="Music">The music toggle command.</param>
/// <param name="GameFolder">The "Open game folder" command.</param>
/// <param name="Website">The "Go to garleno.example" command.</param>
/// <param name="Exit">The "Exit" command.</param>
/// <param name="HintTitle">The tray balloon title shown when the window is hidden to background operation.</param>
/// <param name="Hint">The tray balloon body shown when the window is hidden to background operation.</param>
/// <param name="Loading">The assets loading card label.</param>
/// <param name="Ready">The ready card label shown briefly before the window fades.</param>
internal sealed record ShellText(
    string Open, string Music, string GameFolder, string Website, string Exit,
    string HintTitle, string Hint, string Loading, string Ready) {
    /// <summary>The translation for a launcher language tag.</summary>
    /// <param name="language">The launcher language tag.</param>
    /// <returns>The text for that language, or English when there is no translation.</returns>
    public static ShellText For(string language)
        => LanguageTable.For(Texts, language);

    /// <summary>The translations, keyed by launcher language tag.</summary>
    private static readonly Dictionary<string, ShellText> Texts = new(StringComparer.OrdinalIgnoreCase) {
        ["en-GB"] = new("Open GarleNo", "Music", "Open game folder", "Go to garleno.example", "Exit",
            "GarleNo is still running", "It's here in the tray. Right-click → Exit to close it.",
            "Loading", "The game is ready to play"),
        ["es"] = new("Abrir GarleNo", "Música", "Abrir carpeta del juego", "Ir a garleno.example", "Salir",
            "GarleNo sigue abierto", "Está aquí, en la bandeja. Clic derecho → Salir para cerrarlo.",
            "Cargando", "El juego está listo para jugar"),
        ["de"] = new("GarleNo öffnen", "Musik", "Spielordner öffnen", "Zu garleno.example", "Beenden",
            "GarleNo läuft weiter", "Es ist hier im Infobereich. Rechtsklick → Beenden zum Schließen.",
            "Laden", "Das Spiel ist spielbereit"),
        ["fr"] = new("Ouvrir GarleNo", "Musique", "Ouvrir le dossier du jeu", "Aller sur garleno.example", "Quitter",
            "GarleNo reste ouvert", "Il est ici, dans la zone de notification. Clic droit → Quitter pour le fermer.",
            "Chargement", "Le jeu est prêt à être lancé"),
        ["it"] = new("Apri GarleNo", "Musica", "Apri la cartella del gioco", "Vai su garleno.example", "Esci",
            "GarleNo è ancora aperto", "È qui, nell'area di notifica. Clic destro → Esci per chiuderlo.",
            "Caricamento", "Il gioco è pronto"),
        ["pl"] = new("Otwórz GarleNo", "Muzyka", "Otwórz folder gry", "Przejdź do garleno.example", "Zakończ",
            "GarleNo nadal działa", "Jest tutaj, w zasobniku. Prawy przycisk → Zakończ, aby zamknąć.",
            "Ładowanie", "Gra jest gotowa"),
        ["cs"] = new("Otevřít GarleNo", "Hudba", "Otevřít složku hry", "Přejít na garleno.example", "Ukončit",
            "GarleNo stále běží", "Je tady v oznamovací oblasti. Pravým tlačítkem → Ukončit ho zavřete.",
            "Načítá se", "Hra je připravena ke hraní"),
        ["tr"] = new("GarleNo'yu aç", "Müzik", "Oyun klasörünü aç", "garleno.example'a git", "Çıkış",
            "GarleNo hâlâ açık", "Burada, bildirim alanında. Kapatmak için sağ tık → Çıkış.",
            "Yükleniyor", "Oyun oynamaya hazır"),
        ["ru"] = new("Открыть GarleNo", "Музыка", "Открыть папку игры", "Перейти на garleno.example", "Выход",
            "GarleNo продолжает работать", "Он здесь, в области уведомлений. Правый клик → Выход, чтобы закрыть.",
            "Загрузка", "Игра готова к запуску"),
        ["th"] = new("เปิด GarleNo", "เพลง", "เปิดโฟลเดอร์เกม", "ไปที่ garleno.example", "ออก",
            "GarleNo ยังทำงานอยู่", "อยู่ที่ถาดระบบนี้ คลิกขวา → ออก เพื่อปิด",
            "กำลังโหลด", "เกมพร้อมเล่นแล้ว"),
        ["zh-hk"] = new("開啟 GarleNo", "音樂", "開啟遊戲資料夾", "前往 garleno.example", "結束",
            "GarleNo 仍在執行", "它在系統匣這裡。按右鍵 → 結束即可關閉。",
            "載入中", "遊戲已準備就緒"),
    };
}
