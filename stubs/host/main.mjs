// Stand-in for the host's main.mjs, for local runs and tests. It never connects to a relay: in
// --desktop-control mode it answers the desktop program's stdin commands and publishes status.json
// from what it finds on this machine; --setup-claude and --disable-claude-code are one-shot.
import fs from 'node:fs';
import os from 'node:os';
import path from 'node:path';
import readline from 'node:readline';
import {
  Fail, codexRuntimeFile, dataFolder, findAgent, isFile, isObject, need, now, oneShot, options,
  readConfig, readObject, writeAtomic,
} from './common.mjs';

const AGENTS = ['codex', 'claude', 'deepseek', 'antigravity', 'workbuddy', 'workbuddy-code'];
const AUTOMATIC = new Set(['antigravity', 'workbuddy', 'workbuddy-code']);
const DEEPSEEK_PROFILES = ['desktop', 'web', 'headless'];

function setupClaude(configPath) {
  const bin = findAgent(readConfig(configPath), 'claude');
  if (!bin) throw new Fail('未找到 Claude Code。');
  writeAtomic(path.join(dataFolder(configPath), 'claude-code.json'), { enabled: true, bin, enabledAt: now() });
  const home = os.homedir();
  const signedIn = [path.join(home, '.claude', '.credentials.json'), path.join(home, '.claude.json')].some(isFile);
  const account = signedIn ? 'signedIn' : 'signedOut';
  return { status: signedIn ? 'ready' : 'setup', account };
}

function disableClaude(configPath) {
  writeAtomic(path.join(dataFolder(configPath), 'claude-code.json'), { enabled: false });
  return { enabled: false };
}

/** The configured DeepSeek homes, or <home>/.dsh when none are set. */
function deepseekHomes(config) {
  const homes = Array.isArray(config.deepseekHomes)
    ? config.deepseekHomes.filter((home) => typeof home === 'string' && home.trim()) : [];
  return homes.length ? homes : [path.join(os.homedir(), '.dsh')];
}

/** One row per profile that deepseek-setup recorded in a home's workspaces.json. */
function readDeepSeekProfiles(config) {
  return deepseekHomes(config).flatMap((home) => {
    const profiles = readObject(path.join(home, 'workspaces.json'))?.profiles;
    return DEEPSEEK_PROFILES.filter((id) => isObject(profiles?.[id])).map((id) => id === 'desktop'
      ? { id, status: 'setup', installed: true, capability: null, message: '请在 DeepSeek 桌面版中启用插件。', home }
      : { id, status: 'ready', installed: true, capability: 'send', message: null, home });
  });
}

/** The socket path of a prepared Codex runtime, or null when it is off or not prepared. */
function codexSocket(config) {
  if (config.codexLocalRuntime !== true) return null;
  const socketPath = readObject(codexRuntimeFile())?.socketPath;
  return typeof socketPath === 'string' && socketPath ? socketPath : null;
}

const installRow = (id, found) => ({
  id, status: found ? 'ready' : 'offline', installed: found, message: found ? null : '未安装。',
});

function agentRow(config, id, codexReady, deepseekProfiles) {
  const row = { id, status: 'ready', reason: null, message: null, profiles: [] };
  const found = findAgent(config, id) !== null;
  if (!found) Object.assign(row, { status: 'offline', reason: 'missing', message: `未安装 ${id}。` });
  else if (id === 'codex' && !codexReady)
    Object.assign(row, { status: 'offline', reason: 'runtime', message: 'Codex 本机后台尚未准备。' });
  if (AUTOMATIC.has(id)) row.profiles = [installRow('desktop', isFile(config[`${id}DesktopApp`])), installRow('cli', found)];
  if (id === 'deepseek') row.profiles = deepseekProfiles;
  return row;
}

function desktopControl(configPath) {
  const folder = dataFolder(configPath);
  const statusFile = path.join(folder, 'status.json');
  const token = process.env.CALVIRIO_DESKTOP_HOST_TOKEN ?? '';
  // Config and DeepSeek profiles are read at start and again on reload commands only; installed
  // programs, the Codex runtime file and controller.json are checked on every publish.
  let config = readConfig(configPath);
  let deepseekProfiles = readDeepSeekProfiles(config);
  let state = 'starting';
  let stopped = false;
  let timer;

  const log = (message) => process.stderr.write(`${now()} ${String(message).replace(/\s+/g, ' ')}\n`);
  const connect = () => { state = token.trim() ? 'online' : 'error'; return state; };

  function snapshot() {
    const socketPath = codexSocket(config);
    const status = {
      state,
      agents: AGENTS.map((id) => agentRow(config, id, socketPath !== null, deepseekProfiles)),
      codexLocalRuntime: socketPath !== null,
      codexSocketPath: socketPath,
    };
    if (state === 'error') status.message = '缺少连接令牌。';
    // controller.json is written by hand to simulate an attached phone: {"id": ..., "intentId": ...}.
    const controller = readObject(path.join(folder, 'controller.json'));
    if (typeof controller?.id === 'string' && typeof controller.intentId === 'string')
      status.controller = { id: controller.id, intentId: controller.intentId };
    return { ...status, updatedAt: now() };
  }

  function publish() {
    try { writeAtomic(statusFile, snapshot()); } catch (error) { log(`无法写入状态：${error.message}`); }
  }

  const commands = {
    start: () => ({ state: connect() }),
    reloadCodex: () => { config = readConfig(configPath); return { applied: true }; },
    reloadDeepSeek: () => {
      config = readConfig(configPath);
      deepseekProfiles = readDeepSeekProfiles(config);
      return { profiles: deepseekProfiles.length };
    },
  };

  const input = readline.createInterface({ input: process.stdin, crlfDelay: Infinity });

  function stop(id) {
    if (stopped) return;
    stopped = true;
    clearInterval(timer);
    input.close();
    const reply = id === undefined ? '' : JSON.stringify({ id, ok: true, result: { state: 'stopping' } }) + '\n';
    process.stdout.write(reply, () => process.exit(0));
    state = 'stopping';
    publish();
    log('已停止。');
  }

  input.on('line', (line) => {
    if (stopped || !line.trim()) return;
    let request;
    try { request = JSON.parse(line); } catch { return log('忽略无法解析的请求。'); }
    const id = request?.id;
    if (typeof id !== 'string' && typeof id !== 'number') return log('忽略没有 id 的请求。');
    const command = request.command;
    log(`命令：${command}`);
    if (command === 'stop') return stop(id);
    let reply;
    try {
      reply = typeof command === 'string' && Object.hasOwn(commands, command)
        ? { id, ok: true, result: commands[command](request.params ?? {}) }
        : { id, ok: false, error: `未知命令：${command}` };
    } catch (error) { reply = { id, ok: false, error: error.message }; }
    process.stdout.write(JSON.stringify(reply) + '\n');
    publish();
  });
  input.on('close', () => stop());
  process.stdout.on('error', () => process.exit(0));

  fs.mkdirSync(folder, { recursive: true });
  publish();
  log(connect() === 'online' ? '已上线（本地替身，未连接中继）。' : '缺少连接令牌。');
  publish();
  timer = setInterval(publish, 2000);
}

// Chooses the mode; argument errors are reported the way a one-shot failure is.
const run = (() => {
  try {
    const { values } = options(process.argv.slice(2), {
      config: { type: 'string' }, 'desktop-control': { type: 'boolean' },
      'setup-claude': { type: 'boolean' }, 'disable-claude-code': { type: 'boolean' },
    });
    const configPath = need(values.config, '缺少 --config 参数。');
    if (values['desktop-control']) return () => desktopControl(configPath);
    if (values['setup-claude']) return () => oneShot(() => setupClaude(configPath));
    if (values['disable-claude-code']) return () => oneShot(() => disableClaude(configPath));
    throw new Fail('缺少运行模式。');
  } catch (error) { return () => oneShot(() => { throw error; }); }
})();
run();
