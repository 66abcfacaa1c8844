// Web UI of the launcher: the window.__ functions the launcher calls, and the messages it reads.
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var ready = false, paused = false;

  function post(a, extra) {
    var m = { a: a };
    for (var k in extra || {}) m[k] = extra[k];
    if (window.chrome && chrome.webview) chrome.webview.postMessage(JSON.stringify(m));
  }
  function show(el, on) { el.classList.toggle('hidden', !on); }
  function text(tag, cls, value) { var e = document.createElement(tag); e.className = cls; e.textContent = value || ''; return e; }

  // Title strip: drag outside the window buttons.
  $('title').addEventListener('mousedown', function (e) {
    if (e.button === 0 && !$('winbtns').contains(e.target)) post('drag');
  });
  $('btnMin').onclick = function () { post('min'); };
  $('btnClose').onclick = function () { post('close'); };
  $('btnOptions').onclick = function () { post('options'); };
  $('btnPause').onclick = function () {
    paused = !paused;
    post(paused ? 'pause' : 'resume');
    $('btnPause').textContent = paused ? 'Resume' : 'Pause';
  };
  $('btnRetry').onclick = function () { show($('btnRetry'), false); show($('blocked'), false); post('retry'); };
  $('client').onchange = function () { post('select', { client: $('client').value }); };
  $('btnPlay').onclick = function () { $('btnPlay').disabled = true; post('play', { client: $('client').value }); };
  $('dlgOk').onclick = function () { show($('dialog'), false); };

  window.__phase = function (t) { $('phase').textContent = t; };
  window.__log = function (t, isError) {
    var log = $('log');
    log.appendChild(text('div', isError ? 'err' : '', t));
    while (log.childNodes.length > 2) log.removeChild(log.firstChild);
  };
  window.__progress = function (percent, t) {
    $('fill').style.width = Math.max(0, Math.min(100, percent)) + '%';
    if (t) $('phase').textContent = t;
  };
  window.__dl = function (on) {
    paused = false;
    $('btnPause').textContent = 'Pause';
    show($('btnPause'), on);
  };
  window.__finish = function (t) { window.__progress(100, t); };
  window.__block = function (reason) {
    $('blocked').textContent = reason;
    show($('blocked'), true);
    show($('btnRetry'), true);
    $('btnPlay').disabled = true;
    ready = false;
  };
  window.__ready = function () { ready = true; $('btnPlay').disabled = false; };
  window.__hide = function () { $('btnPlay').disabled = !ready; };
  window.__news = function (items) {
    var box = $('news');
    box.textContent = '';
    (items || []).forEach(function (n) {
      var e = text('div', 'item');
      e.appendChild(text('div', 'cat', n.cat));
      e.appendChild(text('div', 't', n.title));
      e.appendChild(text('div', 'b', n.body));
      if (n.url) e.onclick = function () { post('open', { url: n.url }); };
      box.appendChild(e);
    });
    if (!box.childNodes.length) box.appendChild(text('div', 'item', 'No news.'));
  };
  window.__build = function (feedVersion, feedBuild, ownBuild) {
    var t = feedVersion ? 'Version ' + feedVersion : '';
    if (feedBuild && ownBuild && feedBuild !== ownBuild) t += (t ? ' - ' : '') + 'a newer launcher build is available';
    $('build').textContent = t;
  };
  window.__setLinks = function (links) {
    var names = { web: 'Website', discord: 'Discord', insta: 'Instagram', facebook: 'Facebook', tiktok: 'TikTok',
                  whatsapp_channel: 'WhatsApp', whatsapp_community: 'Community', whatsapp_community2: 'Community 2' };
    var box = $('links');
    box.textContent = '';
    Object.keys(names).forEach(function (k) {
      if (!links[k]) return;
      var b = text('button', '', names[k]);
      b.onclick = function () { post('open', { url: links[k] }); };
      box.appendChild(b);
    });
  };
  window.__setClients = function (data) {
    var sel = $('client');
    sel.textContent = '';
    data.clients.forEach(function (c) {
      var o = document.createElement('option');
      o.value = c.id;
      o.textContent = c.label + (c.dev ? ' (dev)' : '') + (c.available ? '' : ' - not installed');
      sel.appendChild(o);
    });
    sel.value = data.selected;
  };
  window.__dialog = function (title, t) {
    $('dlgTitle').textContent = title;
    $('dlgText').textContent = t;
    show($('dialog'), true);
  };
})();
