// Stand-in for LehrHub's local service, written from the calls of src/Programm.cs: it "opens" a
// target by a line in protokolle/dienst.txt, takes the requests in auftraege/ and ends on
// "beenden", from a request or on standard input.
import fs from "node:fs";
import path from "node:path";
import readline from "node:readline";
import { daten, sichern } from "./sicherung.mjs";

const protokolle = path.join(daten, "protokolle");
const auftraege = path.join(daten, "auftraege");
const ziele = ["oeffnen", "passwort", "wiederherstellen"];

function protokoll(zeile) {
  fs.appendFileSync(path.join(protokolle, "dienst.txt"), new Date().toISOString() + " " + zeile + "\n");
}

function oeffnen(ziel) {
  if (!ziele.includes(ziel)) throw new Error("Unbekannter Auftrag: " + ziel);
  protokoll("geöffnet: " + ziel);
}

function auftrag(art) {
  if (art === "beenden") process.exit(0);
  if (art === "sicherung") protokoll("gesichert: " + sichern());
  else oeffnen(art);
}

function ende(fehler) {
  fs.writeFileSync(path.join(protokolle, "dienst-fehler.txt"), fehler.message);
  process.exit(1);
}

try {
  fs.mkdirSync(protokolle, { recursive: true });
  fs.mkdirSync(auftraege, { recursive: true });
  fs.rmSync(path.join(protokolle, "dienst-fehler.txt"), { force: true });
  oeffnen(process.argv[process.argv.indexOf("--ziel") + 1]);
} catch (fehler) {
  ende(fehler);
}

readline.createInterface({ input: process.stdin }).on("line", (zeile) => {
  if (zeile.trim() === "beenden") process.exit(0);
});

setInterval(() => {
  try {
    for (const name of fs.readdirSync(auftraege).filter((n) => n.endsWith(".json")).sort()) {
      const datei = path.join(auftraege, name);
      const { art } = JSON.parse(fs.readFileSync(datei, "utf8"));
      fs.rmSync(datei);
      auftrag(art);
    }
  } catch (fehler) {
    ende(fehler);
  }
}, 500);
