/*
 * xUnit tests that run Programm either in this process, by calling its private Main through
 * reflection, or as a separate mono process. Each test instance sets LEHRHUB_BASIS to its own
 * temporary folder before reading Programm.Daten. Warte polls the pid file, the service log and
 * result folders until a condition holds. SchliesseFehlerbox confirms error boxes with xdotool.
 * The static mutex is shared by every test, so in-process Main calls meet an apparently running
 * session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The jobs of ../shared/JOBS.md, through Programm.exe as its users start it. Mono keeps a named
// mutex inside one process, so this process holds the session's mutex to play a running session.
public class JobTests
{
  /// <summary>
  /// Static, so it is created once, already owned, before the first test instance is built.
  /// </summary>
  private static readonly Mutex Sitzung = new Mutex(true, @"Local\LehrHub-Infobereich");
  /// <summary>
  /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own folder.
  /// </summary>
  private readonly string basis = Path.Combine(Path.GetTempPath(), "lehrhub-" + Guid.NewGuid().ToString("N"));
  private readonly string daten;
  private readonly string pid;

  public JobTests()
  {
    // Set before Programm.Daten is read, so the data folder depends on this test's basis.
    Environment.SetEnvironmentVariable("LEHRHUB_BASIS", basis);
    daten = Programm.Daten;
    pid = Path.Combine(daten, "infobereich.pid");
  }

  private static int Main(string befehl)
  {
    var main = typeof(Programm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    // The string array is wrapped in an object array so that reflection passes it as Main's single
    // argument.
    return (int)main.Invoke(null, new object[] { new[] { befehl } });
  }

  private static Process Starte(string ordner, string befehl)
  {
    // The path is quoted so a temp path with spaces still reaches mono as one argument.
    return Process.Start(new ProcessStartInfo("mono",
      "\"" + Path.Combine(ordner, "Programm.exe") + "\" " + befehl) { UseShellExecute = false });
  }

  private static void Warte(Func<bool> bedingung)
  {
    // Checks up to 100 times at 200 ms intervals, about 20 s in all. The final assert evaluates
    // the condition once more, so a late success still passes.
    for (int i = 0; i < 100 && !bedingung(); i++) Thread.Sleep(200);
    Assert.True(bedingung());
  }

  private string Protokoll()
  {
    string datei = Path.Combine(daten, "protokolle", "dienst.txt");
    // A missing log counts as empty, so Contains checks fail until the service writes it.
    return File.Exists(datei) ? File.ReadAllText(datei) : "";
  }

  // Closes the error box with xdotool until the program ends, and returns its exit code.
  private static int SchliesseFehlerbox(Process programm)
  {
    // Runs up to 30 rounds of a one-second wait, pressing Return in the window titled exactly
    // LehrHub.
    for (int i = 0; i < 30 && !programm.WaitForExit(1000); i++) {
      using (var xdotool = Process.Start(new ProcessStartInfo("xdotool",
        "search --name ^LehrHub$ windowfocus --sync key Return") { UseShellExecute = false })) {
        // If xdotool hangs, for example in --sync while no such window exists, it is killed after
        // 5 s.
        if (!xdotool.WaitForExit(5000)) xdotool.Kill();
      }
    }
    Assert.True(programm.HasExited);
    return programm.ExitCode;
  }

  [Fact]
  public void J1_J2_J4_SitzungNimmtAuftraegeAn()
  {
    using (var programm = Starte(Programm.Ordner, "wiederherstellen")) {
      Warte(() => File.Exists(pid) && Protokoll().Contains("geöffnet: wiederherstellen"));
      Assert.Equal(0, Main("oeffnen"));
      Warte(() => Protokoll().Contains("geöffnet: oeffnen"));
      Assert.Equal(0, Main("sichern"));
      Warte(() => Directory.Exists(Path.Combine(basis, "sicherungen")));
      Assert.Equal(0, Main("beenden"));
      Assert.True(programm.WaitForExit(20000));
      Assert.Equal(0, programm.ExitCode);
      Assert.False(File.Exists(pid));
    }
  }

  [Fact]
  public void J2_AuftragsregelnBeiLaufenderSitzung()
  {
    string auftraege = Path.Combine(daten, "auftraege");
    // Each case pairs an argument with the expected "art". For example, "/Passwort" gives
    // "passwort" and "-unbekannt" gives "oeffnen".
    foreach (var fall in new[] { new[] { "/Passwort", "passwort" }, new[] { "-unbekannt", "oeffnen" }, new[] { "sichern", "sicherung" } }) {
      // Cleared each round so that Assert.Single sees only this round's job file.
      if (Directory.Exists(auftraege)) Directory.Delete(auftraege, true);
      Assert.Equal(0, Main(fall[0]));
      var dateien = Directory.GetFiles(auftraege);
      Assert.Single(dateien);
      Assert.Matches(@"[\\/]\d{20}-[0-9a-f]{8}\.json$", dateien[0]);
      Assert.Equal("{\"art\":\"" + fall[1] + "\"}", File.ReadAllText(dateien[0]));
    }
  }

  [Fact]
  public void J3_BeendenOhneSitzungTutNichts()
  {
    using (var programm = Starte(Programm.Ordner, "beenden")) {
      Assert.True(programm.WaitForExit(20000));
      Assert.Equal(0, programm.ExitCode);
      // The child process cannot see this process's mutex, and with no session the command leaves
      // basis uncreated.
      Assert.False(Directory.Exists(basis));
    }
  }

  [Fact]
  public void J4_SicherungOhneSitzung()
  {
    Directory.CreateDirectory(daten);
    File.WriteAllText(Path.Combine(daten, "notizen.txt"), "Stoffplan");
    using (var programm = Starte(Programm.Ordner, "-sichern")) {
      Assert.True(programm.WaitForExit(20000));
      Assert.Equal(0, programm.ExitCode);
    }
    // Exactly one backup folder must exist, holding a copy of notizen.txt.
    var sicherung = Assert.Single(Directory.GetDirectories(Path.Combine(basis, "sicherungen")));
    Assert.Equal("Stoffplan", File.ReadAllText(Path.Combine(sicherung, "notizen.txt")));
  }

  [Fact]
  public void J5_J6_MenueOeffnetUndBeendet()
  {
    var schalter = new Infobereich("passwort");
    var symbol = (NotifyIcon)typeof(Infobereich).GetField("symbol", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(schalter);
    Warte(() => Protokoll().Contains("geöffnet: passwort"));
    // Item 0 opens the view, and item 2 starts the shutdown.
    symbol.ContextMenuStrip.Items[0].PerformClick();
    Warte(() => Protokoll().Contains("geöffnet: oeffnen"));
    symbol.ContextMenuStrip.Items[2].PerformClick();
    Assert.Equal("LehrHub wird beendet …", symbol.Text);
    // Should the service not end, this guard leaves the loop with the pid file still there.
    var wache = new System.Windows.Forms.Timer { Interval = 30000 };
    wache.Tick += delegate { Application.ExitThread(); };
    wache.Start();
    // Pumps messages so the shutdown can finish. The guard timer ends the loop after 30 s
    // otherwise.
    Application.Run(schalter);
    wache.Stop();
    Assert.False(File.Exists(pid));
    Assert.Equal(0, schalter.Ergebnis);
  }

  [Fact]
  public void J7_DienstfehlerZeigtBoxUndGibtCodeWeiter()
  {
    // An empty argument results in an "oeffnen" job, as the log check shows.
    using (var programm = Starte(Programm.Ordner, "")) {
      Warte(() => File.Exists(pid) && Protokoll().Contains("geöffnet: oeffnen"));
      Programm.SchreibeAuftrag("unbekannt");
      Assert.Equal(1, SchliesseFehlerbox(programm));
      Assert.False(File.Exists(pid));
    }
  }

  [Fact]
  public void J8_OhneNodeFehlerboxUndCode1()
  {
    string ordner = Path.Combine(basis, "ohne-node");
    Directory.CreateDirectory(ordner);
    // Only Programm.exe is copied, so nothing else from the program folder sits beside it.
    File.Copy(Path.Combine(Programm.Ordner, "Programm.exe"), Path.Combine(ordner, "Programm.exe"));
    using (var programm = Starte(ordner, "oeffnen")) {
      Assert.Equal(1, SchliesseFehlerbox(programm));
    }
  }
}
