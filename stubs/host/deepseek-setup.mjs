// Stand-in for the host's deepseek-setup.mjs, for local runs and tests. It records which DeepSeek
// profiles are prepared in <home>/workspaces.json, which main.mjs reads on reloadDeepSeek.
import path from 'node:path';
import { Fail, findAgent, isFile, isObject, need, now, oneShot, options, readConfig, readObject, writeAtomic } from './common.mjs';

oneShot(() => {
  const { values } = options(process.argv.slice(2), {
    config: { type: 'string' }, profile: { type: 'string' }, home: { type: 'string' }, remove: { type: 'boolean' },
  });
  const configPath = need(values.config, '缺少 --config 参数。');
  const profile = values.profile;
  if (!['desktop', 'web', 'headless'].includes(profile)) throw new Fail('未知的 DeepSeek 入口。');
  const file = path.join(path.resolve(need(values.home, '缺少 DeepSeek 工作区目录。')), 'workspaces.json');
  const saved = readObject(file);
  const profiles = isObject(saved?.profiles) ? saved.profiles : {};

  if (values.remove) {
    if (Object.hasOwn(profiles, profile)) {
      delete profiles[profile];
      writeAtomic(file, { ...saved, profiles });
    }
    return { state: 'removed' };
  }

  // desktop needs the desktop app; web and headless need the CLI. Nothing is written without them.
  const config = readConfig(configPath);
  let found = null;
  if (profile === 'desktop') found = isFile(config.deepseekDesktopApp) ? { app: config.deepseekDesktopApp } : null;
  else {
    const cli = findAgent(config, 'deepseek');
    found = cli ? { cli } : null;
  }
  if (!found) return { state: 'deferred' };
  profiles[profile] = { preparedAt: now(), ...found };
  writeAtomic(file, { ...saved, profiles });
  // The desktop profile still needs the user to enable the plugin inside the app.
  return { state: profile === 'desktop' ? 'guidance' : 'ready' };
});
