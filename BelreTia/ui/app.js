// The control page: polls /api/state and offers each job of the API. Plain script, no build step.
'use strict';
const $ = id => document.getElementById(id);
const esc = s => String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
const CORNERS = ['topLeft', 'topRight', 'bottomLeft', 'bottomRight'];
let state = null, logAfter = 0, editing = null, previewId = null;

function showError(msg) { $('error').textContent = msg || ''; $('error').hidden = !msg; }

/** Asks for the password in a dialog; resolves to the text, or null when cancelled. */
function askPassword(message) {
  return new Promise(resolve => {
    const d = $('pwDialog');
    $('pwMessage').textContent = message;
    $('pwInput').value = '';
    d.onclose = () => resolve(d.returnValue === 'ok' ? $('pwInput').value : null);
    d.showModal();
  });
}

/** Calls the API; an answer of 423 asks for the password, unlocks and tries again. Errors throw with the API's message. */
async function api(method, path, body) {
  const init = { method, headers: {} };
  if (body !== undefined) { init.headers['Content-Type'] = 'application/json'; init.body = JSON.stringify(body); }
  const r = await fetch(path, init);
  if (r.status === 423) {
    const password = await askPassword('Settings are locked. Enter the password to make changes.');
    if (password === null) throw new Error('Settings are locked.');
    await api('POST', '/api/lock/unlock', { password });
    return api(method, path, body);
  }
  let data = null;
  try { data = await r.json(); } catch { /* no body */ }
  if (!r.ok) throw new Error(data?.error || ('The request failed (' + r.status + ').'));
  return data;
}

/** Runs an action and shows its error; a returned state is drawn at once. */
async function act(fn) {
  try { const s = await fn(); showError(''); if (s && s.sources) draw(s); return s; }
  catch (e) { showError(e.message); }
}

// ---------- Tabs ----------
document.querySelectorAll('nav button').forEach(b => b.onclick = () => {
  document.querySelectorAll('nav button').forEach(x => x.classList.toggle('on', x === b));
  document.querySelectorAll('.tab').forEach(t => t.hidden = t.id !== b.dataset.tab);
  ({ users: loadUsers, settings: loadSettings, connections: loadConnections })[b.dataset.tab]?.();
});

// ---------- State ----------
async function refresh() {
  try { draw(await api('GET', '/api/state')); } catch (e) { showError(e.message); }
  try {
    for (const l of await api('GET', '/api/logs?after=' + logAfter)) {
      $('logLines').textContent += `${l.time} ${l.level.toUpperCase()} ${l.text}\n`;
      logAfter = l.seq;
    }
  } catch { /* shown by the state call */ }
}

function draw(s) {
  state = s;
  $('device').textContent = s.device;
  $('onvif').textContent = s.onvif;
  $('rtspPort').textContent = s.rtspPort;
  $('running').textContent = s.running ? 'running' : 'stopped';
  $('busy').textContent = s.busy || '';
  $('camError').textContent = s.error || ''; $('camError').hidden = !s.error;
  const sec = s.security;
  $('lockInfo').textContent = !sec.enabled ? '' : sec.locked ? 'Locked' : `Unlocked (${sec.minutesLeft} min left)`;
  $('lockNow').hidden = !sec.enabled || sec.locked;
  $('pwState').textContent = sec.enabled ? 'A password protects the settings.' : 'No password: anyone at this PC can change the settings.';
  $('pwCurrent').hidden = $('pwRemove').hidden = !sec.enabled;
  $('sources').innerHTML = s.sources.map((x, i) => {
    const src = x.source;
    const motion = !src.motion.enabled ? 'off' : x.change == null ? 'on'
      : `<span class="${x.motion ? 'motion' : ''}">${x.motion ? 'MOTION' : 'idle'} (${x.change}%)</span>`;
    return `<tr><td>${esc(src.name || src.id)}</td><td>${esc(src.type)}</td>
      <td>${esc(x.state)}${x.note ? `<div class="note">${esc(x.note)}</div>` : ''}</td><td>${motion}</td>
      <td><code>${esc(x.rtspUrl)}</code></td>
      <td data-id="${esc(src.id)}"><button data-do="preview">Preview</button><button data-do="edit">Edit</button>
      <button data-do="toggle">${src.enabled ? 'Disable' : 'Enable'}</button><button data-do="duplicate">Duplicate</button>
      <button data-do="up" ${i === 0 ? 'disabled' : ''}>Up</button><button data-do="down" ${i === s.sources.length - 1 ? 'disabled' : ''}>Down</button>
      <button data-do="delete">Delete</button></td></tr>`;
  }).join('');
  const t = s.tools;
  $('toolsState').textContent = t.installing ? `${t.step} ${t.pct}%` : t.error ? 'Download failed: ' + t.error
    : t.installed ? 'ffmpeg and MediaMTX are installed.' : 'ffmpeg and MediaMTX are missing.';
  $('installTools').disabled = t.installing;
  const u = s.update;
  $('updateState').textContent = `BelreTia ${u.version}. ` + (u.checking ? 'Checking…' : u.downloading ? `Downloading… ${u.pct}%`
    : u.available ? `Version ${u.available} is available.` : u.lastCheck ? `Up to date (checked ${u.lastCheck}).` : '')
    + (u.error ? ' ' + u.error : '');
  $('updateNotes').textContent = u.available ? (u.notes || '') : '';
  $('installUpdate').hidden = !u.available || u.downloading;
}

$('start').onclick = () => act(() => api('POST', '/api/camera/start'));
$('stop').onclick = () => act(() => api('POST', '/api/camera/stop'));
$('restart').onclick = () => act(() => api('POST', '/api/camera/restart'));
$('lockNow').onclick = () => act(() => api('POST', '/api/lock/lock'));

$('sources').onclick = e => {
  const b = e.target.closest('button'); if (!b) return;
  const id = b.parentElement.dataset.id, u = '/api/sources/' + encodeURIComponent(id);
  switch (b.dataset.do) {
    case 'preview': previewId = id; $('previewName').textContent = id; $('previewBox').hidden = false; loadPreview(); break;
    case 'edit': openSource(state.sources.find(x => x.source.id === id).source); break;
    case 'toggle': act(() => api('POST', u + '/toggle')); break;
    case 'duplicate': act(() => api('POST', u + '/duplicate')); break;
    case 'up': act(() => api('POST', u + '/move/-1')); break;
    case 'down': act(() => api('POST', u + '/move/1')); break;
    case 'delete': if (confirm(`Delete the source "${id}"?`)) act(() => api('DELETE', u)); break;
  }
};

function loadPreview() {
  if (previewId) $('preview').src = `/api/sources/${encodeURIComponent(previewId)}/snapshot.jpg?t=${Date.now()}`;
}
$('preview').onerror = () => { $('preview').alt = 'No picture: the camera is off, or this source does not stream yet.'; };
$('previewClose').onclick = () => { previewId = null; $('previewBox').hidden = true; };

// ---------- Source editor ----------
const f = () => $('sourceForm').elements;
const otherIds = () => state.sources.map(x => x.source).filter(s => !['wall', 'pip'].includes(s.type) && s.id !== editing?.id).map(s => s.id);
const options = (list, sel) => list.map(v => `<option ${v === sel ? 'selected' : ''}>${esc(v)}</option>`).join('');

function showTypeFields() {
  const type = f().type.value;
  document.querySelectorAll('#sourceForm [data-for]').forEach(d => d.hidden = !d.dataset.for.split(' ').includes(type));
}
f().type.onchange = showTypeFields;

function tileRow(v) { return `<select class="tile"><option value="">(none)</option>${options(otherIds(), v)}</select> `; }
function overlayRow(o) {
  return `<div class="overlay"><select class="ovSource">${options(otherIds(), o.source)}</select>
    <select class="ovPos">${options(CORNERS, o.position)}</select>
    <label>Size % (10-50) <input class="ovSize" type="number" value="${o.size}"></label></div>`;
}
function pipRow(p) {
  return `<div class="pip"><select class="pipKind">${options(['webcam', 'screen', 'image', 'url', 'source'], p.kind)}</select>
    <input class="pipValue" placeholder="device / url / source id" value="${esc(p.device || p.url || p.source || '')}">
    <label>x % <input class="pipX" type="number" value="${p.x}"></label><label>y % <input class="pipY" type="number" value="${p.y}"></label>
    <label>size % <input class="pipSize" type="number" value="${p.size}"></label>
    <label><input class="pipBorder" type="checkbox" ${p.border ? 'checked' : ''}> border</label>
    <button type="button" onclick="this.parentElement.remove()">Remove</button></div>`;
}

function openSource(src) {
  editing = src;
  const s = src || { id: '', name: '', type: 'test', passthrough: true, tiles: [], mainSource: '', overlays: [], url: '', device: '',
    overlay: '', overlayPosition: 'topLeft', width: 1280, height: 720, fps: 15, bitrateKbps: 2000, gop: 0, rotate: 0,
    audio: '', audioCodec: 'aac', audioBitrateKbps: 32, motion: { enabled: false, sensitivity: 50, holdSeconds: 5, region: [] }, pip: [] };
  const e = f();
  $('sourceTitle').textContent = src ? 'Edit source' : 'Add source';
  for (const k of ['id', 'name', 'type', 'url', 'device', 'overlay', 'width', 'height', 'fps', 'bitrateKbps', 'gop', 'audio', 'audioBitrateKbps'])
    e[k].value = s[k] ?? '';
  e.passthrough.checked = s.passthrough;
  e.rotate.value = String(s.rotate);
  e.audioCodec.value = (s.audioCodec || 'aac').toLowerCase();
  document.querySelectorAll('.corners').forEach(c => c.innerHTML = options(CORNERS, s.overlayPosition || 'topLeft'));
  e.motionEnabled.checked = s.motion.enabled;
  e.sensitivity.value = s.motion.sensitivity; e.holdSeconds.value = s.motion.holdSeconds;
  e.region.value = (s.motion.region || []).join(',');
  $('tiles').innerHTML = [0, 1, 2, 3].map(i => tileRow(s.tiles[i])).join('');
  e.mainSource.innerHTML = options(otherIds(), s.mainSource);
  $('overlays').innerHTML = [0, 1, 2].map(i => overlayRow(s.overlays[i] || { source: '', position: CORNERS[3 - i], size: 25 })).join('');
  $('overlays').querySelectorAll('.ovSource').forEach((sel, i) => { if (!s.overlays[i]) sel.insertAdjacentHTML('afterbegin', '<option value="" selected>(none)</option>'); });
  $('pips').innerHTML = s.pip.map(pipRow).join('');
  $('sourceError').hidden = true;
  showTypeFields();
  $('sourceDialog').showModal();
}
$('add').onclick = () => openSource(null);
$('addPip').onclick = () => {
  if ($('pips').children.length < 3) $('pips').insertAdjacentHTML('beforeend', pipRow({ kind: 'webcam', x: 72, y: 68, size: 25, border: true }));
};

function readSource() {
  const e = f(), num = k => Number(e[k].value);
  return {
    ...(editing || {}),
    id: e.id.value.trim(), name: e.name.value.trim(), type: e.type.value, enabled: editing ? editing.enabled : true,
    passthrough: e.passthrough.checked, url: e.url.value, device: e.device.value.trim() || null,
    tiles: [...document.querySelectorAll('.tile')].map(x => x.value).filter(Boolean),
    mainSource: e.mainSource.value,
    overlays: [...document.querySelectorAll('.overlay')].map(o => ({
      source: o.querySelector('.ovSource').value, position: o.querySelector('.ovPos').value, size: Number(o.querySelector('.ovSize').value),
    })).filter(o => o.source),
    overlay: e.overlay.value, overlayPosition: e.overlayPosition.value,
    width: num('width'), height: num('height'), fps: num('fps'), bitrateKbps: num('bitrateKbps'), gop: num('gop'), rotate: num('rotate'),
    audio: e.audio.value.trim() || null, audioCodec: e.audioCodec.value, audioBitrateKbps: num('audioBitrateKbps'),
    motion: {
      enabled: e.motionEnabled.checked, sensitivity: num('sensitivity'), holdSeconds: num('holdSeconds'),
      region: e.region.value.trim() ? e.region.value.split(',').map(Number) : [],
    },
    pip: [...document.querySelectorAll('#pips .pip')].map(p => {
      const kind = p.querySelector('.pipKind').value, v = p.querySelector('.pipValue').value;
      return {
        kind, device: ['webcam', 'screen'].includes(kind) ? v : null, url: ['image', 'url'].includes(kind) ? v : null,
        source: kind === 'source' ? v : null, x: Number(p.querySelector('.pipX').value), y: Number(p.querySelector('.pipY').value),
        size: Number(p.querySelector('.pipSize').value), border: p.querySelector('.pipBorder').checked,
      };
    }),
  };
}

$('saveSource').onclick = async ev => {
  ev.preventDefault();
  try {
    const src = readSource();
    draw(editing ? await api('PUT', '/api/sources/' + encodeURIComponent(editing.id), src) : await api('POST', '/api/sources', src));
    $('sourceDialog').close();
  } catch (e) { $('sourceError').textContent = e.message; $('sourceError').hidden = false; }
};

$('find').onclick = async () => {
  try {
    const d = await api('GET', '/api/devices');
    const list = f().type.value === 'screen' ? d.screens.map(s => [s.preview, s.name]) : d.cameras.map(c => [c, c]);
    $('deviceList').innerHTML = list.map(([v, n]) => `<option value="${esc(v)}">${esc(n)}</option>`).join('');
    $('micList').innerHTML = ['test', ...d.microphones].map(m => `<option value="${esc(m)}">`).join('');
    alert('Found: ' + (list.map(x => x[1]).join(', ') || 'nothing') + '\nMicrophones: ' + (d.microphones.join(', ') || 'none'));
  } catch (e) { $('sourceError').textContent = e.message; $('sourceError').hidden = false; }
};

// ---------- Users ----------
function userRow(u) {
  return `<tr class="user" data-original="${esc(u.username)}"><td><input class="uName" value="${esc(u.username)}"></td>
    <td><input class="uPass" type="password" placeholder="${u.username ? '(unchanged)' : ''}"></td>
    <td><select class="uLevel">${options(['Administrator', 'Operator', 'User'], u.level)}</select></td>
    <td><button onclick="this.closest('tr').remove()">Remove</button></td></tr>`;
}
async function loadUsers() {
  try { $('userRows').innerHTML = (await api('GET', '/api/users')).map(userRow).join(''); } catch (e) { showError(e.message); }
}
$('addUser').onclick = () => $('userRows').insertAdjacentHTML('beforeend', userRow({ username: '', level: 'Administrator' }));
$('saveUsers').onclick = () => act(async () => {
  const list = [...document.querySelectorAll('#userRows .user')].map(r => ({
    username: r.querySelector('.uName').value, password: r.querySelector('.uPass').value,
    level: r.querySelector('.uLevel').value, originalUsername: r.dataset.original || null,
  }));
  const s = await api('PUT', '/api/users', list);
  await loadUsers();
  return s;
});

// ---------- Settings ----------
async function loadSettings() {
  try {
    const s = await api('GET', '/api/settings'), e = $('settingsForm').elements;
    for (const k of ['name', 'manufacturer', 'model', 'location']) e[k].value = s.device[k];
    $('serial').textContent = s.device.serial;
    // A configured address that no adapter has now stays selectable, so saving keeps it.
    const ips = s.ips.some(x => x.ip === s.network.advertiseIp) || !s.network.advertiseIp ? s.ips
      : [...s.ips, { ip: s.network.advertiseIp, label: 'configured' }];
    e.advertiseIp.innerHTML = `<option value="">Automatic</option>` +
      ips.map(x => `<option value="${esc(x.ip)}">${esc(x.ip)} (${esc(x.label)})</option>`).join('');
    e.advertiseIp.value = s.network.advertiseIp;
    e.onvifPort.value = s.network.onvifPort; e.rtspPort.value = s.network.rtspPort; e.discovery.checked = s.network.discovery;
    for (const k of Object.keys(s.app)) e[k].checked = s.app[k];
    $('dataDir').textContent = s.dataDir;
  } catch (e) { showError(e.message); }
}
$('settingsForm').onsubmit = ev => {
  ev.preventDefault();
  const e = ev.target.elements;
  act(() => api('PUT', '/api/settings', {
    device: { name: e.name.value, manufacturer: e.manufacturer.value, model: e.model.value, location: e.location.value },
    network: { advertiseIp: e.advertiseIp.value, onvifPort: Number(e.onvifPort.value), rtspPort: Number(e.rtspPort.value), discovery: e.discovery.checked },
    app: Object.fromEntries(['startWithWindows', 'startCameraOnLaunch', 'minimizeToTray', 'notifyMotion', 'watchdog', 'autoUpdate'].map(k => [k, e[k].checked])),
  }));
};
$('openFolder').onclick = () => act(() => api('POST', '/api/shell/open-folder'));

// ---------- Password ----------
$('pwForm').onsubmit = ev => {
  ev.preventDefault();
  const e = ev.target.elements;
  act(async () => { const s = await api('POST', '/api/lock/password', { password: e.password.value, newPassword: e.newPassword.value }); ev.target.reset(); return s; });
};
$('pwRemove').onclick = () => {
  const e = $('pwForm').elements;
  act(async () => { const s = await api('POST', '/api/lock/remove', { password: e.password.value }); $('pwForm').reset(); return s; });
};

// ---------- Connections ----------
async function loadConnections() {
  try {
    const c = await api('GET', '/api/connections'), t = v => new Date(v).toLocaleString();
    $('streamRows').innerHTML = c.stream.map(x => `<tr><td>${esc(x.ip)}</td><td>${esc(x.path)}</td><td>${esc(x.transport)}</td><td>${t(x.since)}</td><td>${x.megabytes}</td></tr>`).join('');
    $('onvifRows').innerHTML = c.onvif.map(x => `<tr><td>${esc(x.ip)}</td><td>${t(x.lastSeen)}</td><td>${esc(x.action)}</td><td>${esc(x.userAgent)}</td></tr>`).join('');
  } catch (e) { showError(e.message); }
}

// ---------- Components and updates ----------
$('installTools').onclick = () => act(() => api('POST', '/api/tools/install'));
$('checkUpdate').onclick = () => act(() => api('POST', '/api/update/check'));
$('installUpdate').onclick = () => act(() => api('POST', '/api/update/install'));

refresh();
setInterval(() => {
  refresh();
  loadPreview();
  if (!$('connections').hidden) loadConnections();
}, 3000);
