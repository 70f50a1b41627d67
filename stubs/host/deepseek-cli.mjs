// Stand-in for the host's deepseek-cli.mjs, for local runs and tests. `terminal` runs in a terminal
// window: it starts the DeepSeek CLI in the chosen folder with DSH_HOME set and exits with its code.
import { spawn } from 'node:child_process';
import path from 'node:path';
import { WINDOWS, findAgent, isDirectory, need, options, readConfig } from './common.mjs';

function quit(message) {
  process.stderr.write(message + '\n');
  process.exit(1);
}

let values;
let positionals;
try {
  ({ values, positionals } = options(process.argv.slice(2), {
    'state-dir': { type: 'string' }, home: { type: 'string' }, cwd: { type: 'string' },
  }, true));
  if (positionals[0] !== 'terminal') quit('未知操作。');
  need(values['state-dir'], '缺少 --state-dir 参数。');
  need(values.home, '缺少 --home 参数。');
} catch (error) { quit(error.message); }

const cwd = values.cwd?.trim() ? values.cwd : process.cwd();
if (!isDirectory(cwd)) quit('工作文件夹不存在。');
const cli = findAgent(readConfig(path.join(values['state-dir'], 'config.json')), 'deepseek');
if (!cli) quit('未找到 DeepSeek CLI，请先安装。');

const settings = { cwd, stdio: 'inherit', env: { ...process.env, DSH_HOME: values.home } };
// Windows runs .cmd files only through cmd.exe; /s strips the outer quotes around the quoted path.
const child = WINDOWS && /\.(cmd|bat)$/i.test(cli)
  ? spawn(process.env.ComSpec || 'cmd.exe', ['/d', '/s', '/c', `""${cli}""`], { ...settings, windowsVerbatimArguments: true })
  : spawn(cli, [], settings);
// Ctrl+C reaches the CLI directly; this process only waits for its exit code.
process.on('SIGINT', () => {});
child.on('error', (error) => quit(`无法启动 DeepSeek CLI：${error.message}`));
child.on('exit', (code) => process.exit(code ?? 1));
