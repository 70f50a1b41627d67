// Stand-in for the host's codex-local-runtime.mjs, for local runs and tests. --prepare records the
// Codex runtime in <home>/.codex/calvirio-runtime.json (read by main.mjs); it starts no server.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { Fail, WINDOWS, codexHome, codexRuntimeFile, isFile, need, now, oneShot, options, writeAtomic } from './common.mjs';

function userName() {
  try { return os.userInfo().username; } catch { return process.env.USERNAME ?? process.env.USER ?? 'user'; }
}

oneShot(() => {
  const { values } = options(process.argv.slice(2), { prepare: { type: 'boolean' }, bin: { type: 'string' } });
  if (!values.prepare) throw new Fail('缺少 --prepare 参数。');
  const bin = path.resolve(need(values.bin, '缺少 Codex 程序路径。'));
  if (!isFile(bin)) throw new Fail('找不到 Codex 程序。');
  const home = codexHome();
  fs.mkdirSync(home, { recursive: true });
  // The desktop program deletes exactly this backup path; an existing backup is never replaced.
  const config = path.join(home, 'config.toml');
  const backup = path.join(home, 'config.toml.calvirio-backup');
  if (isFile(config) && !fs.existsSync(backup)) fs.copyFileSync(config, backup, fs.constants.COPYFILE_EXCL);
  const socketPath = WINDOWS
    ? `\\\\.\\pipe\\calvirio-codex-${userName()}`
    : path.join(home, 'calvirio-runtime.sock');
  writeAtomic(codexRuntimeFile(), { bin, socketPath, preparedAt: now() });
  return { running: true, socketPath };
});
