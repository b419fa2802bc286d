'use strict';

const webview = window.chrome.webview;
const send = message => webview.postMessage(message);
const $ = id => document.getElementById(id);
const selected = new Set();

const statusText = { ready: 'Ready', noPassword: 'No password', starting: 'Starting…', inGame: 'In game' };
const stageText = { checking: 'Checking the client…', patching: 'Updating the client…', verified: 'Client verified' };
const notices = {
  internalError: () => 'Something went wrong in the launcher.',
  clientNotFound: () => 'The game client was not found in the launcher folder.',
  accountNeedsPassword: a => `Account ${a.account} has no saved password.`,
  accountInvalid: a => a.message,
  startFailed: a => `The client for ${a.account} could not be started.`,
  iniWriteFailed: () => 'Could not point the client at the server (l2.ini).',
  clientUpdating: () => 'This client build is not supported yet; an update is on its way.',
  clientOutdated: () => 'Your client is outdated: install the current build.',
  patchFailed: a => `Could not prepare the client: ${a.message}`,
  saveFailed: () => 'Could not save the launcher settings.',
};

function el(tag, props = {}, ...children) {
  const node = Object.assign(document.createElement(tag), props);
  node.append(...children);
  return node;
}

const date = value => value ? new Date(value).toLocaleString('en-GB', { dateStyle: 'medium', timeStyle: 'short' }) : '—';

function table(id, head, rows) {
  $(id).replaceChildren(el('tr', {}, ...head.map(h => el('th', { textContent: h }))),
    ...rows.map(row => el('tr', {}, ...row.map(cell => el('td', { textContent: cell ?? '' })))));
}

function render(state) {
  $('season').textContent = state.season ?? '';
  $('version').textContent = state.version ? `v${state.version}` : '';
  for (const button of $('languages').children) button.classList.toggle('active', button.textContent === state.lang);
  $('login').textContent = state.server.login;
  $('game').textContent = state.server.game;
  $('players').textContent = state.server.players == null ? '' : `· ${state.server.players} players`;
  $('ready-dot').hidden = state.offline;
  $('ready-dot').className = state.server.login === 'online' && state.server.game === 'online' && state.clientFolderOk ? 'on' : 'off';
  $('client-missing').hidden = state.clientFolderOk;
  $('offline').hidden = !state.offline;

  const names = new Set(state.accounts.map(a => a.name));
  for (const name of [...selected]) if (!names.has(name)) selected.delete(name);
  $('accounts').replaceChildren(...state.accounts.map(account => el('li', { className: account.pwd },
    el('input', { type: 'checkbox', checked: selected.has(account.name),
      onchange: e => { e.target.checked ? selected.add(account.name) : selected.delete(account.name); updatePlay(); } }),
    el('span', { className: 'name', textContent: account.name }),
    el('span', { className: 'status', textContent: statusText[account.pwd] ?? account.pwd }),
    account.pwd === 'inGame' ? el('button', { textContent: 'Focus', onclick: () => send({ type: 'focus', account: account.name }) }) : '',
    el('button', { textContent: '✕', title: 'Remove', onclick: () => send({ type: 'removeAccount', name: account.name }) }))));
  updatePlay();

  $('news').replaceChildren(...state.news.map(item => el('article', { onclick: () => send({ type: 'openLink', id: 'news', slug: item.slug }) },
    el('small', { textContent: `${item.category} · ${date(item.publishedAt)} · ${item.lang}` }),
    el('h3', { textContent: item.title }),
    el('p', { textContent: item.summary }),
    ...item.body.map(line => el('p', { className: 'body', textContent: line })))));
  $('changelog').replaceChildren(...state.changelog.map(c => el('li', {}, el('b', { textContent: c.date }), ` ${c.text}`)));
  table('sieges', ['Castle', 'Next siege', 'Owner'], state.sieges.map(s => [s.castle, date(s.next), s.owner]));
  table('clans', ['#', 'Clan', 'Leader', 'Lv', 'Rep.', 'Castle'], (state.rankings.clans ?? []).map(c => [c.rank, c.name, c.leader, c.level, c.reputation, c.castle]));
  table('pvp', ['#', 'Name', 'Class', 'Lv', 'Kills', 'Clan'], (state.rankings.pvp ?? []).map(p => [p.rank, p.name, p.className, p.level, p.kills, p.clan]));
  table('olympiad', ['#', 'Name', 'Class', 'Points'], (state.rankings.olympiad ?? []).map(o => [o.rank, o.name, o.className, o.points]));
  for (const id of ['website', 'discord', 'support']) $(`link-${id}`).hidden = !state.links[id];
}

function updatePlay() {
  $('play').disabled = selected.size < 1 || selected.size > 10;
}

webview.addEventListener('message', ({ data }) => {
  if (data.type === 'state') {
    render(data);
  } else if (data.type === 'progress') {
    $('progress').hidden = false;
    $('progress-bar').max = Math.max(data.total, 1);
    $('progress-bar').value = data.done;
    $('progress-stage').textContent = stageText[data.stage] ?? data.stage;
  } else if (data.type === 'notice') {
    $('notice').hidden = false;
    $('notice').className = data.level;
    $('notice').textContent = (notices[data.key] ?? (() => data.key))(data.args);
  }
});

for (const lang of ['en', 'pt', 'es', 'ru']) {
  $('languages').append(el('button', { textContent: lang, onclick: () => send({ type: 'setLanguage', lang }) }));
}
for (const action of ['minimize', 'maximize', 'close']) $(action).onclick = () => send({ type: 'window', action });
$('titlebar').ondblclick = e => { if (e.target === e.currentTarget) send({ type: 'window', action: 'maximize' }); };
for (const id of ['website', 'discord', 'support']) $(`link-${id}`).onclick = () => send({ type: 'openLink', id });
$('notice').onclick = () => { $('notice').hidden = true; };
$('play').onclick = () => send({ type: 'play', accounts: [...selected] });
$('add').onsubmit = e => {
  e.preventDefault();
  send({ type: 'addAccount', name: $('add-name').value, password: $('add-password').value });
  $('add').reset();
};
send({ type: 'ready' });
