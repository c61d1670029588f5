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
    let next;
    try { next = JSON.parse(preferencesText.value); } catch { throw new Error('Le texte n’est pas un JSON valide.'); }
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
