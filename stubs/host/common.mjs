// Shared helpers for the stand-in host scripts in stubs/host, for local runs and tests.
// The real host is bundled separately; these scripts only do the local file work its callers need.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import { randomUUID } from 'node:crypto';
import { parseArgs } from 'node:util';

export const WINDOWS = process.platform === 'win32';

/** The command each agent id is looked up by on PATH. */
export const COMMANDS = {
  codex: 'codex', claude: 'claude', deepseek: 'dsh',
  antigravity: 'antigravity', workbuddy: 'workbuddy', 'workbuddy-code': 'codebuddy',
};

/** An expected failure; its message goes to stderr unchanged. */
export class Fail extends Error {}

export function options(args, spec, allowPositionals = false) {
  try { return parseArgs({ args, options: spec, allowPositionals, strict: true }); }
  catch { throw new Fail('参数无效。'); }
}

export function need(value, message) {
  if (typeof value !== 'string' || !value.trim()) throw new Fail(message);
  return value;
}

export const now = () => new Date().toISOString();
export const isObject = (value) => typeof value === 'object' && value !== null && !Array.isArray(value);

const stat = (file) => typeof file === 'string' && file
  ? fs.statSync(file, { throwIfNoEntry: false }) : undefined;
export const isFile = (file) => stat(file)?.isFile() === true;
export const isDirectory = (file) => stat(file)?.isDirectory() === true;

/** A JSON object from file, or null when it is missing, unreadable, malformed or not an object. */
export function readObject(file) {
  try {
    const value = JSON.parse(fs.readFileSync(file, 'utf8').replace(/^\uFEFF/, ''));
    return isObject(value) ? value : null;
  } catch { return null; }
}

export const readConfig = (configPath) => readObject(configPath) ?? {};

/** The folder that holds config.json; the host keeps its own files there. */
export const dataFolder = (configPath) => path.dirname(path.resolve(configPath));

/** Writes JSON to a temp file in the same folder, then renames it over the target. */
export function writeAtomic(file, value) {
  fs.mkdirSync(path.dirname(file), { recursive: true });
  const temp = `${file}.${randomUUID()}.tmp`;
  try {
    fs.writeFileSync(temp, JSON.stringify(value, null, 2) + '\n');
    fs.renameSync(temp, file);
  } finally { fs.rmSync(temp, { force: true }); }
}

export const codexHome = () => path.join(os.homedir(), '.codex');
export const codexRuntimeFile = () => path.join(codexHome(), 'calvirio-runtime.json');

/**
 * Looks a command up in <home>/.local/bin (as the desktop program does) and then in every absolute
 * PATH entry: name.exe and name.cmd on Windows, the bare executable name elsewhere.
 */
export function findCommand(name) {
  const folders = [path.join(os.homedir(), '.local', 'bin'), ...(process.env.PATH ?? '').split(path.delimiter)]
    .map((folder) => folder.trim().replace(/^"+|"+$/g, ''))
    .filter((folder) => path.isAbsolute(folder));
  const names = WINDOWS ? [`${name}.exe`, `${name}.cmd`] : [name];
  for (const folder of folders) {
    for (const file of names.map((entry) => path.join(folder, entry))) {
      if (!isFile(file)) continue;
      try { fs.accessSync(file, fs.constants.X_OK); return file; } catch { /* not executable */ }
    }
  }
  return null;
}

/** An agent's program: config `<id>Bin` when that file exists, else its command lookup. */
export function findAgent(config, id) {
  if (isFile(config[`${id}Bin`])) return config[`${id}Bin`];
  if (id === 'codex' && isFile(process.env.CALVIRIO_RESOLVED_CODEX_BIN)) return process.env.CALVIRIO_RESOLVED_CODEX_BIN;
  return findCommand(COMMANDS[id]);
}

/** Runs a one-shot script: prints one JSON object on success, a message on stderr and exit 1 otherwise. */
export async function oneShot(run) {
  try {
    process.stdout.write(JSON.stringify(await run()) + '\n');
  } catch (error) {
    process.stderr.write((error instanceof Fail ? error.message : `操作失败：${error.message}`) + '\n');
    process.exitCode = 1;
  }
}
