/*
 * Starts and stops the LehrHub tray session, which runs a Node service. Main reads the first
 * argument as one of five commands and falls back to "oeffnen". A per-session named mutex lets
 * only one tray instance run. Any later start writes a JSON request file into daten/auftraege and
 * exits at once. The first instance shows the tray icon, starts dienst.mjs with that command,
 * checks every 500 ms whether the service has exited, and then turns the service's exit code into
 * its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Der Schalter im Infobereich. Er startet und beendet LehrHub
// ausschließlich über den Dienst; er enthält keine eigene Anwendungslogik.

internal static class Programm
{
  public static readonly string Ordner = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Leading slashes and dashes are stripped and the rest is lowercased, so "/Sichern" and
  /// "--sichern" both match; an unknown word silently becomes "oeffnen".
  /// </summary>
  private static readonly string[] Befehle = { "oeffnen", "passwort", "wiederherstellen", "beenden", "sichern" };
  /// <summary>
  /// The Local\ prefix scopes the mutex to the current logon session.
  /// </summary>
  private const string SPERRE = @"Local\LehrHub-Infobereich";

  public static string Daten
  {
    get
    {
      // If LEHRHUB_BASIS is unset or empty, the base is LocalApplicationData\LehrHub; a base of
      // C:\X gives C:\X\daten.
      string basis = Environment.GetEnvironmentVariable("LEHRHUB_BASIS");
      if (string.IsNullOrEmpty(basis)) {
        basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LehrHub");
      }
      return Path.Combine(basis, "daten");
    }
  }

  [STAThread]
  private static int Main(string[] args)
  {
    var befehl = "oeffnen";
    if (args.Length > 0) {
      var kandidat = args[0].TrimStart('/', '-').ToLowerInvariant();
      if (Array.IndexOf(Befehle, kandidat) >= 0) {
        befehl = kandidat;
      }
    }
    // Läuft bereits eine Sitzung, übernimmt sie die Datensicherung;
    // sonst läuft die Sicherung unsichtbar.
    if (befehl == "sichern") {
      bool neu;
      // The mutex is requested without ownership and disposed immediately; only the createdNew
      // flag matters, and it is false while a tray session holds the name.
      using (new Mutex(false, SPERRE, out neu)) { }
      if (!neu) {
        SchreibeAuftrag("sicherung");
        return 0;
      }
      return Unsichtbar("sicherung.mjs");
    }

    bool eigene;
    // Ownership is granted only when the mutex is newly created; it is held until the finally
    // block releases it.
    var mutex = new Mutex(true, SPERRE, out eigene);
    try {
      // Der zweite Start übergibt nur einen Wunsch und endet sofort.
      if (!eigene) {
        SchreibeAuftrag(befehl);
        return 0;
      }
      // With no running session there is nothing to stop, so "beenden" just exits with 0.
      if (befehl == "beenden") {
        return 0;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      var schalter = new Infobereich(befehl);
      // The constructor sets Ergebnis to 1 if the service could not start, and the message loop
      // must not run in that case.
      if (schalter.Ergebnis != 0) {
        return schalter.Ergebnis;
      }
      Application.Run(schalter);
      return schalter.Ergebnis;
    } finally {
      mutex.Dispose();
    }
  }

  /// <summary>
  /// Runs a script from the lokal folder with the bundled node.exe, without a window, and blocks
  /// until it ends; its exit code becomes this program's exit code.
  /// </summary>
  private static int Unsichtbar(string skript)
  {
    var start = new ProcessStartInfo(
      Path.Combine(Ordner, "node", "node.exe"),
      "\"" + Path.Combine(Ordner, "lokal", skript) + "\"");
    start.UseShellExecute = false;
    start.CreateNoWindow = true;
    start.WorkingDirectory = Ordner;
    using (var p = Process.Start(start)) {
      p.WaitForExit();
      return p.ExitCode;
    }
  }

  /// <summary>
  /// The content is written to a .tmp file and then renamed, so a .json name exists only once its
  /// content is complete; any error is swallowed.
  /// </summary>
  public static void SchreibeAuftrag(string art)
  {
    try {
      string ziel = Path.Combine(Daten, "auftraege");
      Directory.CreateDirectory(ziel);
      // Dateinamen sortieren chronologisch, deshalb der lange, fehlerfrei
      // sortierbare Zeitabschnitt; eine Zufallsprobe verhindert gleiche
      // Namen zweier Aufträge desselben Zeitpunkts.
      string name = DateTime.UtcNow.Ticks.ToString("D20") + "-" +
        Guid.NewGuid().ToString("N").Substring(0, 8);
      string zwischendatei = Path.Combine(ziel, name + ".tmp");
      File.WriteAllText(zwischendatei,
        "{\"art\":\"" + art + "\"}",
        new UTF8Encoding(false));
      File.Move(zwischendatei, Path.Combine(ziel, name + ".json"));
    } catch (Exception) {
      // Ein fehlgeschlagener Wunsch bleibt folgenlos.
    }
  }
}

internal class Infobereich : ApplicationContext
{
  /// <summary>
  /// Exit code 3 from the service is treated like a normal exit: no message, and Ergebnis is 0.
  /// </summary>
  private const int UPDATE = 3;
  private readonly NotifyIcon symbol;
  private readonly Process dienst;
  private readonly System.Windows.Forms.Timer waechter;
  private bool beendenAngefordert;
  public int Ergebnis;

  public Infobereich(string befehl)
  {
    var menue = new ContextMenuStrip();
    var oeffnen = menue.Items.Add("LehrHub öffnen", null,
      delegate { Programm.SchreibeAuftrag("oeffnen"); });
    oeffnen.Font = new System.Drawing.Font(oeffnen.Font, System.Drawing.FontStyle.Bold);
    menue.Items.Add(new ToolStripSeparator());
    menue.Items.Add("Beenden", null, delegate { Beenden(); });

    symbol = new NotifyIcon();
    symbol.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    symbol.Text = "LehrHub";
    symbol.ContextMenuStrip = menue;
    symbol.DoubleClick += delegate { Programm.SchreibeAuftrag("oeffnen"); };
    symbol.Visible = true;

    var start = new ProcessStartInfo(
      Path.Combine(Programm.Ordner, "node", "node.exe"),
      "\"" + Path.Combine(Programm.Ordner, "lokal", "dienst.mjs") + "\" --ziel " + befehl + " --infobereich");
    start.UseShellExecute = false;
    start.CreateNoWindow = true;
    // Standard input is redirected so that Beenden can send the stop line.
    start.RedirectStandardInput = true;
    start.WorkingDirectory = Programm.Ordner;
    try {
      dienst = Process.Start(start);
    } catch (Exception fehler) {
      Fehler("LehrHub konnte nicht gestartet werden: " + fehler.Message);
      Ergebnis = 1;
      symbol.Visible = false;
      // This runs before Application.Run, so Main only sees Ergebnis 1 and returns.
      ExitThreadCore();
      return;
    }
    try {
      Directory.CreateDirectory(Programm.Daten);
      File.WriteAllText(Path.Combine(Programm.Daten, "infobereich.pid"),
        Process.GetCurrentProcess().Id.ToString());
    } catch (Exception) { }
    symbol.ShowBalloonTip(6000, "LehrHub", "LehrHub läuft. Öffnen und Beenden über dieses Symbol im Infobereich.", ToolTipIcon.Info);

    waechter = new System.Windows.Forms.Timer();
    waechter.Interval = 500;
    // Timer ticks run on the UI thread, so DienstBeendet can update the icon directly.
    waechter.Tick += delegate {
      if (dienst.HasExited) {
        DienstBeendet();
      }
    };
    waechter.Start();
  }

  private void Beenden()
  {
    // Repeated menu clicks do nothing once a stop has been requested.
    if (beendenAngefordert) return;
    beendenAngefordert = true;
    symbol.Text = "LehrHub wird beendet …";
    try {
      // Der Dienst wird gebeten, sich geordnet zu beenden.
      dienst.StandardInput.WriteLine("beenden");
      dienst.StandardInput.Close();
    } catch (Exception) { }
    // If the service is still running after 60 s, it is killed; the watcher then notices the exit.
    var notfall = new System.Windows.Forms.Timer();
    notfall.Interval = 60000;
    notfall.Tick += delegate {
      notfall.Stop();
      try { if (!dienst.HasExited) dienst.Kill(); } catch (Exception) { }
    };
    notfall.Start();
  }

  private void DienstBeendet()
  {
    waechter.Stop();
    int code = dienst.ExitCode;
    // After Beenden, any code gives 0; an unrequested code 3 gives 0; an unrequested code 5 gives
    // 5 and shows a message.
    Ergebnis = (beendenAngefordert || code == UPDATE) ? 0 : code;
    symbol.Visible = false;
    try {
      File.Delete(Path.Combine(Programm.Daten, "infobereich.pid"));
    } catch (Exception) { }
    if (!beendenAngefordert && code != 0 && code != UPDATE) {
      string text = "LehrHub wurde unerwartet beendet.";
      try {
        // If the service's error log exists, its text replaces the generic message.
        string protokoll = Path.Combine(Programm.Daten, "protokolle", "dienst-fehler.txt");
        if (File.Exists(protokoll)) {
          text = File.ReadAllText(protokoll, Encoding.UTF8).Trim();
        }
      } catch (Exception) { }
      Fehler(text);
    }
    // Ends Application.Run, so Main returns Ergebnis.
    ExitThread();
  }

  private static void Fehler(string text)
  {
    MessageBox.Show(text, "LehrHub",
      MessageBoxButtons.OK,
      MessageBoxIcon.Hand);
  }
}
