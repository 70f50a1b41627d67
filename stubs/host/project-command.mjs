// Stand-in for the host's project-command.mjs, for local runs and tests. Projects live in
// <data folder>/projects.json as {projects: [path, ...], current: path | null}; the current
// project is the one most recently added and is the only one reported as enabled.
import path from 'node:path';
import { Fail, WINDOWS, dataFolder, isDirectory, need, oneShot, options, readObject, writeAtomic } from './common.mjs';

const same = (a, b) => (WINDOWS ? a.toLowerCase() === b.toLowerCase() : a === b);

oneShot(() => {
  const { values, positionals } = options(process.argv.slice(2), { config: { type: 'string' } }, true);
  const file = path.join(dataFolder(need(values.config, '缺少 --config 参数。')), 'projects.json');
  const [verb, value] = positionals;
  const saved = readObject(file);
  let list = Array.isArray(saved?.projects) ? saved.projects.filter((item) => typeof item === 'string') : [];
  let current = typeof saved?.current === 'string' ? saved.current : null;
  if (!['list', 'add', 'remove', 'order'].includes(verb)) throw new Fail('未知的项目操作。');
  if (verb !== 'list' && typeof value !== 'string') throw new Fail('缺少项目参数。');

  switch (verb) {
    case 'list': break;
    case 'add': {
      const raw = value.trim().replace(/^"+|"+$/g, '');
      if (!raw) throw new Fail('请填写项目文件夹。');
      const target = path.resolve(raw);
      if (!isDirectory(target)) throw new Fail('找不到这个文件夹。');
      const existing = list.find((item) => same(item, target));
      if (!existing) list.push(target);
      current = existing ?? target;
      break;
    }
    case 'remove': {
      const index = /^\d+$/.test(value.trim())
        ? Number(value.trim())
        : list.findIndex((item) => same(path.basename(item), value.trim()));
      if (!(index >= 0 && index < list.length)) throw new Fail('找不到这个项目。');
      const [removed] = list.splice(index, 1);
      if (current !== null && same(removed, current)) current = null;
      break;
    }
    case 'order': {
      const indices = value.trim() ? value.split(',').map((item) => item.trim()) : [];
      const valid = indices.length === list.length && indices.every((item) => /^\d+$/.test(item))
        && indices.map(Number).sort((a, b) => a - b).every((item, position) => item === position);
      if (!valid) throw new Fail('项目顺序无效。');
      list = indices.map((item) => list[Number(item)]);
      break;
    }
  }
  if (verb !== 'list') writeAtomic(file, { projects: list, current });

  return {
    projects: list.map((item, index) => ({
      index, name: path.basename(item) || item, path: item, available: isDirectory(item),
      enabled: current !== null && same(item, current), order: [],
    })),
  };
});
