// Stand-in for LehrHub's backup, written from the calls of src/Programm.cs: copies the data
// folder to <basis>/sicherungen/<UTC time stamp>/ and prints that folder.
import fs from "node:fs";
import os from "node:os";
import path from "node:path";

// The same folders as Programm.Daten under Mono.
const basis = process.env.LEHRHUB_BASIS || path.join(
  process.env.XDG_DATA_HOME || path.join(os.homedir(), ".local", "share"), "LehrHub");
export const daten = path.join(basis, "daten");

export function sichern() {
  if (!fs.existsSync(daten)) throw new Error("Kein Datenordner: " + daten);
  const ziel = path.join(basis, "sicherungen", new Date().toISOString().replace(/[:.]/g, "-"));
  fs.cpSync(daten, ziel, { recursive: true });
  return ziel;
}

if (path.basename(process.argv[1]) === "sicherung.mjs") {
  try {
    console.log(sichern());
  } catch (fehler) {
    console.log(fehler.message);
    process.exit(1);
  }
}
