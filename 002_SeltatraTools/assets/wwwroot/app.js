// One helper for every section: a refused request carries its French message in "error".
async function api(method, url, body) {
  const response = await fetch(url, body === undefined ? { method } : { method, headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) });
  const data = (response.headers.get('Content-Type') || '').includes('json') ? await response.json() : null;
  if (!response.ok) throw new Error(data && data.error ? data.error : 'Erreur HTTP ' + response.status);
  return data;
}

function section(id) {
  const root = document.getElementById(id);
  return {
    root,
    show(data) { root.querySelector('[data-show]').textContent = JSON.stringify(data, null, 2); },
    error(message) { const p = root.querySelector('[data-error]'); if (p) p.textContent = message || ''; }
  };
}

// Text typed by the user as JSON; a refusal carries the page's message.
function parseJson(text) {
  try { return JSON.parse(text); } catch { throw new Error('Le texte n’est pas un JSON valide.'); }
}

async function run(part, action) {
  try { part.error(''); await action(); } catch (e) { part.error(e.message); }
}

const version = section('version');
run(version, async () => version.show(await api('GET', '/api/version')));

const preferences = section('preferences');
const preferencesText = preferences.root.querySelector('textarea');
run(preferences, async () => { preferencesText.value = JSON.stringify(await api('GET', '/api/preferences'), null, 2); });
preferences.root.querySelector('form').addEventListener('submit', event => {
  event.preventDefault();
  run(preferences, async () => {
    const next = parseJson(preferencesText.value);
    preferencesText.value = JSON.stringify(await api('POST', '/api/preferences', next), null, 2);
  });
});

// The status is read again while a check or a download runs, so the progress shows.
const update = section('update');
async function refreshUpdate() {
  const status = await api('GET', '/api/update');
  update.show(status);
  if (status.phase === 'checking' || status.phase === 'downloading') setTimeout(() => run(update, refreshUpdate), 1000);
}
run(update, refreshUpdate);
update.root.querySelectorAll('[data-post]').forEach(button => button.addEventListener('click', () =>
  run(update, async () => { update.show(await api('POST', button.dataset.post)); await refreshUpdate(); })));

// A field counts when it is named and filled in, and a checkbox only when it is ticked.
const given = field => field.name && field.value !== '' && (field.type !== 'checkbox' || field.checked);

// A form's fields become the JSON body (numbers stay numbers, a "json" field is the whole body);
// a data-query field goes into the address instead.
function formBody(form) {
  const body = {};
  for (const field of form.elements) {
    if (!field.name || field.name === form.dataset.query) continue;
    if (field.name === 'json') return parseJson(field.value);
    if (given(field)) body[field.name] = field.type === 'number' ? Number(field.value) : field.value;
  }
  return body;
}

function formUrl(form, url) {
  const query = new URLSearchParams();
  for (const field of form.elements) if (given(field) && (form.dataset.get || field.name === form.dataset.query)) query.set(field.name, field.value);
  return query.size ? url + '?' + query : url;
}

// Every form and button with data-post or data-get shows its answer in its own section, then the
// section reads its state again.
const refreshers = {};
function wire(id, refresh, answered) {
  const part = section(id);
  refreshers[id] = refresh ? () => run(part, () => refresh(part)) : () => {};
  part.root.querySelectorAll('form[data-post], form[data-get]').forEach(form => form.addEventListener('submit', event => {
    event.preventDefault();
    run(part, async () => {
      const url = formUrl(form, form.dataset.post || form.dataset.get);
      const answer = form.dataset.post ? await api('POST', url, formBody(form)) : await api('GET', url);
      part.show(answer);
      if (answered) answered(answer);
      if (form.dataset.post) refreshers[id]();
    });
  }));
  part.root.querySelectorAll('button[data-post], button[data-get]').forEach(button => button.addEventListener('click', () =>
    run(part, async () => part.show(await api(button.dataset.post ? 'POST' : 'GET', button.dataset.post || button.dataset.get)))));
  refreshers[id]();
  return part;
}

// The capture state is polled; the revision lets the server answer 204 while nothing changed.
let revision = null;
const radar = section('radar');
const activities = wire('activities', async part => {
  part.show(await api('GET', '/api/activities'));
  const owner = (await api('GET', '/api/activities/screen')).owner;
  part.root.querySelector('[data-owner]').textContent = owner || 'aucun personnage';
  part.root.querySelector('input[name=character]').value = owner || '';
});
const capture = wire('capture', async part => {
  const devices = await api('GET', '/api/capture/devices');
  const select = part.root.querySelector('select[name=device]');
  for (const device of devices) select.add(new Option(device.description || device.name, device.name));
});
async function pollCapture() {
  try {
    const response = await fetch('/api/capture' + (revision === null ? '' : '?since=' + revision));
    if (response.status === 200) {
      const data = await response.json();
      const changed = revision !== null;
      revision = data.revision;
      capture.show({ capture: data.state.capture, factionBlocked: data.state.factionBlocked });
      capture.root.querySelector('[data-blocked]').hidden = !data.state.factionBlocked;
      radar.show(data.state.snapshot);
      if (changed) ['activities', ...trackers].forEach(id => refreshers[id]());
    }
  } catch (e) { capture.error(e.message); }
  setTimeout(pollCapture, 1000);
}
pollCapture();
wire('radar');
wire('checklist', async part => part.show(await api('GET', '/api/checklist')));
wire('routines', async part => part.show(await api('GET', '/api/routines')));
// The web service sections: each reads its route on load, Actualiser asks for a forced read, and a
// section with a field (scope or kind) reads again when it changes.
function webSection(id, path) {
  const part = section(id);
  const field = part.root.querySelector('input, select');
  const load = refresh => run(part, async () =>
    part.show(await api('GET', path + (field ? encodeURIComponent(field.value) : '') + (refresh ? '?refresh=true' : ''))));
  part.root.querySelector('[data-refresh]').addEventListener('click', () => load(true));
  if (field) field.addEventListener('change', () => load(false));
  load(false);
}
webSection('status', '/api/status');
webSection('news', '/api/news');
webSection('legion', '/api/legion');
webSection('population', '/api/population/');
webSection('analytics', '/api/analytics/');

wire('market');
wire('import');
wire('atlas');
// The relayed playlist plays where the browser reads HLS itself; elsewhere its address is shown to
// open in a player.
const stream = wire('stream', null, answer => {
  const video = stream.root.querySelector('video'), link = stream.root.querySelector('[data-playlist]');
  link.href = answer.url; link.textContent = location.origin + answer.url; link.hidden = false;
  if (video.canPlayType('application/vnd.apple.mpegurl')) { video.src = answer.url; video.hidden = false; video.play(); }
});

// Each tracker section reads its state again when the capture moves; a section's first form
// (fight, character, server) stays the question asked.
const trackers = ['combat', 'alerts', 'farm', 'pets', 'inventory', 'arcana', 'pantheon', 'bosses'];
for (const id of trackers.filter(id => id !== 'alerts')) wire(id, async part => {
  const form = part.root.querySelector('form[data-get]');
  const url = '/api/' + id;
  part.show(await api('GET', form ? formUrl(form, url) : url));
});

// The alert settings are one preference holding JSON; the others are kept as they are.
const alertsKey = 'seltatra-tools-dbm';
const alerts = wire('alerts', async part => part.show({ voice: await api('GET', '/api/voice'), alerts: await api('GET', '/api/alerts') }));
const alertSettings = alerts.root.querySelector('form[data-settings]').elements.settings;
run(alerts, async () => { alertSettings.value = (await api('GET', '/api/preferences'))[alertsKey] || '{"enabled": true, "speech": true, "scope": "all", "volume": 0.3}'; });
alerts.root.querySelector('form[data-settings]').addEventListener('submit', event => {
  event.preventDefault();
  run(alerts, async () => {
    parseJson(alertSettings.value);
    const all = await api('GET', '/api/preferences');
    all[alertsKey] = alertSettings.value;
    preferencesText.value = JSON.stringify(await api('POST', '/api/preferences', all), null, 2);
  });
});
