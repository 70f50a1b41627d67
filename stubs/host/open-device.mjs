// Stand-in for the host's open-device.mjs, for local runs and tests. A phone counts as reachable
// only when <data folder>/controller.json (written by hand) names it; the request is then appended
// to <data folder>/device-requests.log instead of being sent to the phone.
import fs from 'node:fs';
import path from 'node:path';
import { dataFolder, need, now, oneShot, options, readObject } from './common.mjs';

oneShot(() => {
  const { values } = options(process.argv.slice(2), {
    config: { type: 'string' }, 'device-id': { type: 'string' }, 'device-package': { type: 'string' },
  });
  const folder = dataFolder(need(values.config, '缺少 --config 参数。'));
  const deviceId = need(values['device-id'], '缺少手机 id。');
  const devicePackage = need(values['device-package'], '缺少手机应用包名。');
  if (readObject(path.join(folder, 'controller.json'))?.id !== deviceId) return { result: 'absent' };
  fs.appendFileSync(path.join(folder, 'device-requests.log'),
    JSON.stringify({ deviceId, package: devicePackage, at: now() }) + '\n');
  return { result: 'started' };
});
