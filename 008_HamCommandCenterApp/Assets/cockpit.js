// The web desk's script. The console pushes snapshots through HamCommandCenter.apply(json) and the other calls
// below; in a plain browser the page polls the loopback desk's /snapshot.json and posts to /command instead.
(function () {
  var params = new URLSearchParams(location.search);
  var view = params.get('view') || '';
  var hosted = function () { return window.__lorralorHosted && typeof window.invokeCSharpAction === 'function'; };
  var $ = function (id) { return document.getElementById(id); };
  var snap = {};

  function send(message) {
    if (hosted()) { window.invokeCSharpAction(JSON.stringify(message)); return; }
    fetch('/command', { method: 'POST', body: JSON.stringify(message) }).catch(function () {});
  }

  if (view) {
    ['desk', 'log', 'cluster', 'map'].forEach(function (id) { if (id !== view) $(id).classList.add('hidden'); });
  }

  function text(id, value) { $(id).textContent = value == null ? '' : String(value); }

  function apply(json) {
    var s = typeof json === 'string' ? JSON.parse(json) : json;
    if (!s || s.same) return;
    snap = s;
    var st = s.identity || {};
    text('station', st.identityOk ? st.call + ' · ' + st.grid : 'station not set up');
    var rig = s.radio || {};
    text('rig', rig.catOn ? (rig.freq / 1e6).toFixed(3) + ' MHz ' + rig.mode + ' ' + rig.band + (rig.tx ? ' TX' : '') : 'CAT off');
    text('meter', rig.meterLive ? 'SWR ' + (+rig.swr).toFixed(2) + ' · PO ' + Math.round(rig.po) + ' W' + (rig.tuner ? ' · ' + rig.tuner.toUpperCase() : '') : '');
    var desk = s.desk || {};
    text('work', (desk.work || '').toUpperCase());
    text('flash', desk.flash || desk.status || '');
    var mods = s.modules || {};
    text('module', mods.active ? 'module ' + mods.active : (mods.desk ? 'desk ' + mods.desk : ''));
    // The working module's own desk page (module.json ui.desk), served by the loopback desk under /modules/.
    var page = ((mods.ui2 || {})[desk.work] || {}).desk || '', frame = $('modulePage');
    if ((frame.getAttribute('src') || '') !== page) { if (page) frame.setAttribute('src', page); else frame.removeAttribute('src'); }
    frame.classList.toggle('hidden', !page);
    var log = s.log || {};
    text('logStatus', (log.status || '') + (log.local != null ? ' · local book ' + log.local : ''));
    text('dx', rig.dx ? 'DX ' + rig.dx + ' ' + (rig.dxGrid || '') : '');
    drawPaths(s.map || {}, (s.psk || {}).links || [], st);
    showUpdate((s.update || {}).items || []);
    var rows = (s.spots || []).map(function (p) {
      var tr = document.createElement('tr');
      [String(p.utc || '').substr(11, 5), p.call, p.khz, p.mode, p.spotter].forEach(function (c) {
        var td = document.createElement('td'); td.textContent = c == null ? '' : c; tr.appendChild(td);
      });
      tr.onclick = function () { send({ kind: 'tune', hz: Math.round(p.khz * 1000), mode: p.mode || '' }); };
      return tr;
    });
    $('spots').replaceChildren.apply($('spots'), rows);
  }

  $('tune').onsubmit = function (e) {
    e.preventDefault();
    var khz = parseFloat($('tuneKhz').value);
    if (khz > 0) send({ kind: 'tune', hz: Math.round(khz * 1000), mode: $('tuneMode').value.trim() });
  };
  $('lookup').onsubmit = function (e) {
    e.preventDefault();
    var call = $('lookupCall').value.trim();
    if (call) send({ kind: 'lookup', call: call });
  };

  function rfScope(frame) {
    var c = $('scope'), g = c.getContext('2d'), bins = (frame && frame.lv) || [];
    g.clearRect(0, 0, c.width, c.height);
    g.strokeStyle = '#3ec8e8';
    g.beginPath();
    for (var i = 0; i < bins.length; i++) {
      var x = i * c.width / Math.max(1, bins.length - 1), y = c.height - bins[i] * c.height / 255;
      if (i) g.lineTo(x, y); else g.moveTo(x, y);
    }
    g.stroke();
  }

  // A downloaded, verified update: what it brings, and the button that installs it (the console restarts).
  function showUpdate(items) {
    var box = $('update');
    if (!items.length) { box.replaceChildren(); return; }
    var button = document.createElement('button');
    button.textContent = 'INSTALL';
    button.onclick = function () { send({ kind: 'update', op: 'install' }); };
    box.replaceChildren(document.createTextNode('update ready: ' + items.map(function (u) {
      return u.name + ' ' + (u.from ? u.from + ' → ' : '') + u.version;
    }).join(', ') + ' '), button);
  }

  // The great-circle paths on a plain longitude/latitude chart: short path solid, long path dashed;
  // then a line from the station to each PSK Reporter link (who heard it, whom it heard), with the call.
  function drawPaths(map, links, st) {
    var c = $('paths'), g = c.getContext('2d');
    var at = function (lon, lat) { return [(lon + 180) * c.width / 360, (90 - lat) * c.height / 180]; };
    g.clearRect(0, 0, c.width, c.height);
    g.strokeStyle = '#234'; g.strokeRect(0, 0, c.width, c.height);
    [[map.path, '#3ec8e8', []], [map.longPath, '#e8a03e', [4, 4]]].forEach(function (line) {
      var pts = line[0] || [], last = null;
      g.strokeStyle = line[1]; g.setLineDash(line[2]); g.beginPath();
      pts.forEach(function (p) {
        var xy = at(p[0], p[1]), x = xy[0], y = xy[1];
        if (last === null || Math.abs(x - last) > c.width / 2) g.moveTo(x, y); else g.lineTo(x, y);
        last = x;
      });
      g.stroke();
    });
    g.setLineDash([]);
    if (!st.identityOk) return;
    var home = at(st.lon, st.lat);
    g.font = '10px monospace';
    links.forEach(function (l) {
      if (!l.grid) return;
      var p = at(l.lon, l.lat);
      g.strokeStyle = g.fillStyle = l.role === 'heardme' ? '#7ee87e' : '#e8a03e';
      g.beginPath(); g.moveTo(home[0], home[1]); g.lineTo(p[0], p[1]); g.stroke();
      g.fillText(l.call, p[0] + 3, p[1] - 3);
    });
  }

  function toast(message) {
    text('toast', message);
    setTimeout(function () { text('toast', ''); }, 4000);
  }

  window.HamCommandCenter = {
    apply: apply,
    setOps: function (id) { snap.desk = snap.desk || {}; text('work', String(id || '').toUpperCase()); },
    closeOps: function () { text('work', ''); },
    setTool: function (id, on) { var el = $(id); if (el) el.classList.toggle('hidden', !on); },
    setFeed: function () {},
    rfScope: rfScope,
    lorralorModLive: function (live) { if (live && live.id) text('module', 'module ' + live.id); },
    logLookup: function (result) { $('lookupOut').textContent = JSON.stringify(result, null, 1); },
    voacapSweep: function (matrix) { $('lookupOut').textContent = JSON.stringify(matrix); },
    toast: toast,
    send: send
  };

  // Outside the console window the page keeps itself fresh from the loopback desk.
  setTimeout(function poll() {
    if (hosted()) return;
    fetch('/snapshot.json' + (view ? '?view=' + encodeURIComponent(view) : ''))
      .then(function (r) { return r.json(); }).then(apply).catch(function () {})
      .finally(function () { setTimeout(poll, 1000); });
  }, 300);
})();
