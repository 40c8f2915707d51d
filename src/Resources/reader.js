// The preview page: renders the document with marked and answers the window's calls
// (window.md*), posting what the window asks to know to the "mdr" message handler.
(function () {
  'use strict';
  var opts = window.mdOpts || {};
  var content = document.getElementById('content');
  var clean = '';            // the rendered document, without find or authorship marks
  var blocks = [];           // top-level elements with the 1-based source lines they came from
  var find = { query: '', marks: [], current: -1 };
  var authorship = null;
  var activeHeading = null;
  var taskOf = new WeakMap();  // each task box's source lines and its index among their tasks

  function post(m) {
    try { window.webkit.messageHandlers.mdr.postMessage(m); } catch (e) { /* no native side */ }
  }

  document.documentElement.className = 'theme-' + (opts.theme || 'default');

  function decode(b64) {
    var bytes = Uint8Array.from(atob(b64), function (c) { return c.charCodeAt(0); });
    return new TextDecoder('utf-8').decode(bytes);
  }

  function escapeHtml(s) {
    return String(s).replace(/[&<>"']/g, function (c) {
      return { '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c];
    });
  }

  function lines(s) { var n = 0; for (var i = 0; i < s.length; i++) if (s.charCodeAt(i) === 10) n++; return n; }

  // A leading "---" block of "key: value" lines is the document's metadata.
  function frontMatter(md) {
    var m = /^---\n([\s\S]*?)\n(?:---|\.\.\.)[ \t]*(?:\n|$)/.exec(md);
    if (!m) return null;
    var pairs = m[1].split('\n').map(function (l) { return /^([\w .-]+):\s*(.*)$/.exec(l); });
    if (!pairs.every(Boolean)) return null;
    return { raw: m[0], html: '<dl class="doc-meta">' + pairs.map(function (p) {
      return '<div><dt>' + escapeHtml(p[1].trim()) + '</dt><dd>' + marked.parseInline(p[2].replace(/^["']|["']$/g, '')) + '</dd></div>';
    }).join('') + '</dl>' };
  }

  var calloutKinds = ['note', 'tip', 'important', 'warning', 'caution'];

  // "> [!NOTE]" block quotes become callouts.
  function callouts(root) {
    root.querySelectorAll('blockquote').forEach(function (q) {
      var p = q.firstElementChild;
      var m = p && p.tagName === 'P' ? /^\[!(\w+)\]\s*/.exec(p.textContent) : null;
      if (!m || calloutKinds.indexOf(m[1].toLowerCase()) < 0) return;
      var kind = m[1].toLowerCase();
      var div = document.createElement('div');
      div.className = 'callout callout-' + kind;
      var title = document.createElement('p');
      title.className = 'callout-title';
      title.innerHTML = '<svg width="16" height="16" viewBox="0 0 16 16" aria-hidden="true"><circle cx="8" cy="8" r="7" fill="none" stroke="currentColor" stroke-width="1.5"/></svg> '
        + kind.charAt(0).toUpperCase() + kind.slice(1);
      p.innerHTML = p.innerHTML.replace(/^\s*\[!\w+\]\s*(<br>)?\s*/, '');
      div.appendChild(title);
      while (q.firstChild) div.appendChild(q.firstChild);
      if (!p.textContent.trim() && !p.querySelector('img')) p.remove();
      q.replaceWith(div);
    });
  }

  function slug(text, used) {
    var base = text.toLowerCase().trim().replace(/[^\p{L}\p{N}\s_-]/gu, '').replace(/\s/g, '-') || 'section';
    var id = base;
    for (var n = 1; used[id]; n++) id = base + '-' + n;
    used[id] = true;
    return id;
  }

  // Each task box in source order, with the lines of the top-level block it sits in.
  function taskRanges(tokens) {
    var ranges = [], line = 1;
    tokens.forEach(function (t) {
      var start = line, end = line + lines(t.raw.replace(/\n+$/, '')), index = 0;
      marked.walkTokens([t], function (x) {
        if (x.type === 'list_item' && x.task) ranges.push({ start: start, end: end, index: index++ });
      });
      line += lines(t.raw);
    });
    return ranges;
  }

  function render(md) {
    md = md.replace(/\r\n?/g, '\n');
    var meta = frontMatter(md);
    var body = meta ? md.slice(meta.raw.length) : md;
    var offset = meta ? lines(meta.raw) : 0;
    var tokens = marked.lexer(body, { gfm: true, breaks: !!opts.breaks });
    var html = meta ? meta.html : '';
    var line = 1 + offset;
    var ranges = [];
    tokens.forEach(function (t, i) {
      var one = [t];
      one.links = tokens.links;
      var start = line, end = line + lines(t.raw.replace(/\n+$/, ''));
      line += lines(t.raw);
      if (t.type === 'space' || t.type === 'def') return;
      ranges.push({ start: start, end: end });
      html += '<!--md-block:' + (ranges.length - 1) + '-->' + marked.parser(one, { gfm: true, breaks: !!opts.breaks });
    });
    content.innerHTML = html;

    // Top-level elements take the source lines of the block whose marker comes before them.
    blocks = [];
    var current = null;
    Array.prototype.slice.call(content.childNodes).forEach(function (n) {
      if (n.nodeType === 8 && /^md-block:\d+$/.test(n.data)) { current = ranges[+n.data.slice(9)]; n.remove(); return; }
      if (n.nodeType === 1 && current) blocks.push({ el: n, start: current.start, end: current.end });
    });

    var used = {};
    content.querySelectorAll('h1,h2,h3,h4,h5,h6').forEach(function (h) { h.id = slug(h.textContent, used); });
    callouts(content);

    var tasks = taskRanges(tokens.map(function (t) { return t; }));
    content.querySelectorAll('input[type=checkbox]').forEach(function (box, i) {
      var r = tasks[i];
      if (!r) return;
      taskOf.set(box, { start: r.start + offset, end: r.end + offset, index: r.index });
      if (opts.tasks) box.removeAttribute('disabled');
    });
    clean = content.innerHTML;
  }

  window.mdRender = function (b64) {
    render(decode(b64));
    activeHeading = undefined;
    post({ type: 'outline', items: window.mdOutline() });
    postStats();
    if (authorship) applyAuthorship();
    if (find.query) search(find.query, 0, true);
    onScroll();
  };

  window.mdOutline = function () {
    return Array.prototype.map.call(content.querySelectorAll('h1,h2,h3,h4,h5,h6'), function (h) {
      var copy = h.cloneNode(true);
      copy.querySelectorAll('.md-copy-section').forEach(function (b) { b.remove(); });
      return { id: h.id, level: +h.tagName.charAt(1), text: copy.textContent.trim() };
    });
  };

  function postStats() {
    var text = content.innerText || '';
    var words = (text.match(/\S+/g) || []).length;
    post({ type: 'stats', words: words, characters: text.replace(/\s/g, '').length, readingMinutes: Math.round(words / 200) });
  }

  // ---- scrolling ----------------------------------------------------------------------------

  function maxScroll() { return Math.max(0, document.documentElement.scrollHeight - window.innerHeight); }

  window.mdScrollFraction = function () { var m = maxScroll(); return m > 0 ? Math.min(1, window.scrollY / m) : 0; };

  window.mdScrollTo = function (f) { window.scrollTo(0, Math.max(0, Math.min(1, +f || 0)) * maxScroll()); };

  window.mdScrollToHeading = function (id) {
    var el = document.getElementById(id) || document.getElementById(decodeURIComponent(id));
    if (!el) return false;
    el.scrollIntoView({ block: 'start' });
    return true;
  };

  // The heading last scrolled past (within 40px of the top) is the active one.
  function onScroll() {
    var id = null;
    var hs = content.querySelectorAll('h1,h2,h3,h4,h5,h6');
    for (var i = 0; i < hs.length; i++) {
      if (hs[i].getBoundingClientRect().top > 40) break;
      id = hs[i].id;
    }
    if (id !== activeHeading) { activeHeading = id; post({ type: 'activeHeading', id: id }); }
  }
  window.addEventListener('scroll', onScroll, { passive: true });

  // ---- content for copying and export -------------------------------------------------------

  window.mdContentHTML = function () { return clean; };

  window.mdSelectionHTML = function () {
    var sel = window.getSelection();
    if (!sel || !sel.rangeCount || sel.isCollapsed) return '';
    var div = document.createElement('div');
    for (var i = 0; i < sel.rangeCount; i++) div.appendChild(sel.getRangeAt(i).cloneContents());
    div.querySelectorAll('mark.md-find').forEach(function (m) { m.replaceWith(document.createTextNode(m.textContent)); });
    return div.innerHTML;
  };

  function dataUrl(src) {
    return fetch(src).then(function (r) {
      if (!r.ok) throw new Error(r.status);
      return r.blob();
    }).then(function (blob) {
      return new Promise(function (resolve, reject) {
        var reader = new FileReader();
        reader.onload = function () { resolve(reader.result); };
        reader.onerror = reject;
        reader.readAsDataURL(blob);
      });
    });
  }

  // The content with every image carried as a data URL; an image that can't be read keeps its address.
  window.mdStartContentWithImages = function (token) {
    var div = document.createElement('div');
    div.innerHTML = clean;
    var images = Array.prototype.filter.call(div.querySelectorAll('img[src]'), function (img) {
      return !/^data:/i.test(img.getAttribute('src'));
    });
    Promise.all(images.map(function (img) {
      return dataUrl(img.src).then(function (url) { img.setAttribute('src', url); }, function () { });
    })).then(function () { post({ type: 'contentWithImages', token: token, html: div.innerHTML }); });
  };

  // ---- find ---------------------------------------------------------------------------------

  function clearMarks() {
    find.marks.forEach(function (m) {
      if (!m.parentNode) return;
      var parent = m.parentNode;
      m.replaceWith(document.createTextNode(m.textContent));
      parent.normalize();
    });
    find.marks = [];
  }

  function search(query, step, keep) {
    var previous = find.current;
    clearMarks();
    find.query = query;
    find.current = -1;
    if (!query) return [0, 0];
    var needle = query.toLowerCase();
    var walker = document.createTreeWalker(content, NodeFilter.SHOW_TEXT, null);
    var nodes = [];
    while (walker.nextNode()) nodes.push(walker.currentNode);
    nodes.forEach(function (node) {
      var text = node.data, lower = text.toLowerCase(), at = lower.indexOf(needle), cursor = node;
      while (at >= 0 && cursor) {
        var match = cursor.splitText(at);
        var rest = match.splitText(query.length);
        var mark = document.createElement('mark');
        mark.className = 'md-find';
        match.replaceWith(mark);
        mark.appendChild(match);
        find.marks.push(mark);
        cursor = rest;
        lower = rest.data.toLowerCase();
        at = lower.indexOf(needle);
      }
    });
    var total = find.marks.length;
    if (total === 0) return [0, 0];
    if (keep && previous >= 0) find.current = Math.min(previous, total - 1);
    else if (step === 0) {
      // The first match at or below the top of the view.
      find.current = 0;
      for (var i = 0; i < total; i++) if (find.marks[i].getBoundingClientRect().top >= 0) { find.current = i; break; }
    } else find.current = ((previous < 0 ? (step > 0 ? -1 : 0) : previous) + step + total) % total;
    var cur = find.marks[find.current];
    cur.classList.add('md-find-current');
    if (!keep) cur.scrollIntoView({ block: 'center' });
    return [find.current + 1, total];
  }

  window.mdFind = function (query, step) {
    // The same query again keeps its matches and moves from the current one.
    if (query === find.query && find.marks.length && step !== 0) {
      var total = find.marks.length;
      find.marks[find.current].classList.remove('md-find-current');
      find.current = (find.current + step + total) % total;
      find.marks[find.current].classList.add('md-find-current');
      find.marks[find.current].scrollIntoView({ block: 'center' });
      return [find.current + 1, total];
    }
    return search(query, step, false);
  };

  window.mdFindState = function () { return find.marks.length ? [find.current + 1, find.marks.length] : [0, 0]; };

  window.mdFindClear = function () { clearMarks(); find.query = ''; find.current = -1; };

  // ---- authorship ---------------------------------------------------------------------------

  function applyAuthorship() {
    var data = authorship;
    var names = {};
    (data.authors || []).forEach(function (a) { names[a.id] = a; });
    blocks.forEach(function (b) {
      b.el.classList.remove('md-author-human', 'md-author-ai', 'md-author-external');
      b.el.removeAttribute('title');
      if (!data.show) return;
      // The block shows its most recent writer.
      var latest = null;
      for (var l = b.start; l <= b.end; l++) {
        var line = data.lines[l - 1];
        if (line && line.a && (!latest || (line.t || '') > (latest.t || ''))) latest = line;
      }
      if (!latest || !names[latest.a]) return;
      var author = names[latest.a];
      b.el.classList.add('md-author-' + author.kind);
      b.el.title = (author.you ? 'You' : author.name) + (latest.t ? ' · ' + new Date(latest.t).toLocaleString() : '');
    });
    document.documentElement.classList.toggle('md-authorship', !!data.show);
  }

  window.mdSetAuthorship = function (data) {
    authorship = data;
    applyAuthorship();
  };

  // ---- printing -----------------------------------------------------------------------------

  window.mdPreparePrint = function () {
    clearMarks();
    document.documentElement.classList.add('md-print');
  };

  window.mdFinishPrint = function () {
    document.documentElement.classList.remove('md-print');
    if (find.query) search(find.query, 0, true);
  };

  window.mdPrepareBrandedPrint = function (brand) {
    window.mdPreparePrint();
    var root = document.documentElement;
    root.classList.add('md-branded');
    if (/^#[0-9a-f]{6}$/i.test(brand.accent || '')) root.style.setProperty('--md-accent', brand.accent);
    if (!brand.coverPage) return;
    var h1 = content.querySelector('h1');
    var cover = document.createElement('section');
    cover.className = 'md-cover';
    cover.innerHTML = (brand.logoDataURL ? '<img class="md-cover-logo" alt="" src="' + escapeHtml(brand.logoDataURL) + '">' : '')
      + '<h1 class="md-cover-title">' + escapeHtml(h1 ? h1.textContent : document.title || '') + '</h1>'
      + (brand.organization ? '<p class="md-cover-org">' + escapeHtml(brand.organization) + '</p>' : '')
      + (brand.contact ? '<p class="md-cover-contact">' + escapeHtml(brand.contact) + '</p>' : '')
      + '<p class="md-cover-date">' + escapeHtml(new Date().toLocaleDateString()) + '</p>';
    content.parentNode.insertBefore(cover, content);
  };

  window.mdClearBrandedPrint = function () {
    document.querySelectorAll('.md-cover').forEach(function (c) { c.remove(); });
    document.documentElement.classList.remove('md-branded');
    document.documentElement.style.removeProperty('--md-accent');
    window.mdFinishPrint();
  };

  // ---- clicks and hovers --------------------------------------------------------------------

  content.addEventListener('click', function (e) {
    var r = e.target.matches && e.target.matches('input[type=checkbox]') ? taskOf.get(e.target) : null;
    if (r) {
      post({ type: 'toggleTask', start: r.start, end: r.end, index: r.index, checked: e.target.checked });
      return;
    }
    var copy = e.target.closest && e.target.closest('.md-copy-section');
    if (copy) { e.preventDefault(); copySection(copy.parentNode); }
  });

  // A heading's section: the heading and what follows it up to the next heading of its level or above.
  function copySection(heading) {
    var level = +heading.tagName.charAt(1);
    var div = document.createElement('div');
    for (var n = heading; n; n = n.nextElementSibling) {
      if (n !== heading && /^H[1-6]$/.test(n.tagName) && +n.tagName.charAt(1) <= level) break;
      div.appendChild(n.cloneNode(true));
    }
    div.querySelectorAll('.md-copy-section').forEach(function (b) { b.remove(); });
    div.querySelectorAll('mark.md-find').forEach(function (m) { m.replaceWith(document.createTextNode(m.textContent)); });
    post({ type: 'copySection', html: div.innerHTML, text: div.innerText || div.textContent });
  }

  content.addEventListener('mouseover', function (e) {
    var h = e.target.closest && e.target.closest('h1,h2,h3,h4,h5,h6');
    if (h && !h.querySelector('.md-copy-section')) {
      var b = document.createElement('button');
      b.className = 'md-copy-section';
      b.title = 'Copy this section';
      b.textContent = 'Copy';
      h.appendChild(b);
    }
    var a = e.target.closest && e.target.closest('a[href]');
    if (a) post({ type: 'linkHover', text: a.getAttribute('href') });
  });

  content.addEventListener('mouseout', function (e) {
    var a = e.target.closest && e.target.closest('a[href]');
    if (a && !(e.relatedTarget && a.contains(e.relatedTarget))) post({ type: 'linkHover', text: null });
    var h = e.target.closest && e.target.closest('h1,h2,h3,h4,h5,h6');
    if (h && !(e.relatedTarget && h.contains(e.relatedTarget))) h.querySelectorAll('.md-copy-section').forEach(function (b) { b.remove(); });
  });
})();
