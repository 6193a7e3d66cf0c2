// Stand-in of the extension's background worker: it keeps storage and ports, asks llama-server for a
// port's check (each sentence's corrections are the words its reply changed), and passes the app's
// usage events, error reports and the usage statistics switch on as telemetry when
// common/telemetry-config.js turns it on.
import { TELEMETRY_ENABLED, ERROR_TELEMETRY_ENABLED, POSTHOG_API_KEY, POSTHOG_HOST } from '../common/telemetry-config.js';

const boot = self.__pwaBoot;
const post = m => chrome.webview.postMessage(m);
const storage = Object.assign({}, boot.storage);
const ports = new Map();
const LLAMA = 'http://127.0.0.1:47311';

// The words of a text, with where each starts and ends.
const words = text => [...text.matchAll(/\S+/g)].map(m => ({ word: m[0], start: m.index, end: m.index + m[0].length }));

// Each word the reply changed is a correction; a reply of another length replaces the whole sentence.
function corrections(text, reply) {
  const was = words(text), now = words(reply);
  if (was.length !== now.length) return [{ start: 0, end: text.length, replacement: reply.trim() }];
  return was.flatMap((w, i) => w.word === now[i].word ? [] : [{ start: w.start, end: w.end, replacement: now[i].word }]);
}

function check(id, item) {
  fetch(LLAMA + '/v1/chat/completions', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ messages: [
      { role: 'system', content: 'Correct the grammar and spelling of the user\'s sentence. Answer with the corrected sentence only.' },
      { role: 'user', content: item.text }] }),
  })
    .then(r => r.ok ? r.json() : Promise.reject(new Error('status ' + r.status)))
    .then(answer => ({ corrections: corrections(item.text, answer.choices[0].message.content) }),
      failure => ({ error: 'unavailable: ' + failure.message }))
    .then(result => { if (ports.has(id)) post({ kind: 'port', portId: id, message: { type: 'result', key: item.key, ...result } }); });
}

// The app's usage events and error reports, as the ingestion host takes them.
function telemetry(message) {
  const event = message.type === 'odgc-telemetry' && TELEMETRY_ENABLED ? { event: message.event, properties: { ...message.props } }
    : message.type === 'valbedex-error' && ERROR_TELEMETRY_ENABLED
      ? { event: 'error_occurred', properties: { ...message.props, area: message.area, stage: message.stage, code: message.code } }
      : null;
  if (event && POSTHOG_HOST) post({ kind: 'telemetry', url: POSTHOG_HOST + '/capture/', body: { api_key: POSTHOG_API_KEY, ...event } });
}

self.__pwaRuntime = {
  connect(id, name, sender) { ports.set(id, { name, sender }); },
  portMessage(id, body) {
    if (!ports.has(id) || body?.type !== 'check') return;
    for (const item of body.items || []) check(id, item);
  },
  portClosed(id) { ports.delete(id); },
  message(id, message) {
    telemetry(message);
    post({ kind: 'reply', id, response: null });
  },
  // A change with newValue sets the key, one without removes it (chrome.storage's shape).
  storageWrite(changes) {
    const out = {};
    for (const [key, change] of Object.entries(changes)) {
      out[key] = key in storage ? { oldValue: storage[key] } : {};
      if ('newValue' in change) storage[key] = out[key].newValue = change.newValue;
      else delete storage[key];
    }
    post({ kind: 'storageChanged', changes: out });
    post({ kind: 'storage', items: storage });
    // The switch itself is told, on and off, so the count follows it.
    const stats = out.usageStatsEnabled;
    if (stats && 'newValue' in stats && stats.newValue !== stats.oldValue)
      telemetry({ type: 'odgc-telemetry', event: 'usage_stats_toggled', props: { enabled: stats.newValue } });
  },
  // The app's answer to a native request; this worker never asks one.
  reply() {},
};
post({ kind: 'ready', version: boot.manifest.version });
