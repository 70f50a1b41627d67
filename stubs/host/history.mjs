// Stand-in for the host's history.mjs, for local runs and tests. It deletes the host's history
// folder inside the desktop program's data folder and reports how many files it removed.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { WINDOWS, oneShot } from './common.mjs';

const root = WINDOWS
  ? path.join(process.env.LOCALAPPDATA || path.join(os.homedir(), 'AppData', 'Local'), 'CalviRio')
  : path.join(os.homedir(), '.local', 'share', 'CalviRio');

const count = (folder) => fs.readdirSync(folder, { withFileTypes: true })
  .reduce((total, entry) => total + (entry.isDirectory() ? count(path.join(folder, entry.name)) : 1), 0);

oneShot(() => {
  const folder = path.join(root, 'history');
  const found = fs.statSync(folder, { throwIfNoEntry: false });
  if (!found) return { cleared: 0 };
  const cleared = found.isDirectory() ? count(folder) : 1;
  fs.rmSync(folder, { recursive: true, force: true });
  return { cleared };
});
