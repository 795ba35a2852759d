// המשיב — the pane's Office.js: the editor's page is written for Office.js, and in Word's own
// pane it gets the Office and Word objects here, over the host object `word` (WordHost).
(function () {
  "use strict";
  function host() { return chrome.webview.hostObjects.sync.word; }
  function list(json) { return JSON.parse(json); }
  function fail(e) {
    var m = String(e && e.message !== undefined ? e.message : e);
    var err = new Error(m);
    err.code = m.split(":")[0];
    return err;
  }
  function coll(items) {
    return { items: items, load: function () { return this; },
             getFirst: function () { return items[0]; }, getLast: function () { return items[items.length - 1]; } };
  }

  function ContentControl(id) { this._id = id; }
  ContentControl.prototype = {
    load: function () { return this; },
    get tag() { return host().CcGet(this._id, "tag"); },
    set tag(v) { host().CcSet(this._id, "tag", v); },
    get title() { return host().CcGet(this._id, "title"); },
    set title(v) { host().CcSet(this._id, "title", v); },
    get appearance() { return host().CcGet(this._id, "appearance"); },
    set appearance(v) { host().CcSet(this._id, "appearance", v); },
    get color() { return host().CcGet(this._id, "color"); },
    set color(v) { host().CcSet(this._id, "color", v); },
    delete: function (keepContent) { host().CcDelete(this._id, !!keepContent); }
  };
  function ccs(json) { return list(json).map(function (i) { return new ContentControl(i); }); }

  function Range(id) { this._id = id; }
  function ranges(json) { return list(json).map(function (i) { return new Range(i); }); }
  Range.prototype = {
    load: function () { return this; },
    get text() { return host().Text(this._id); },
    get type() { return host().Story(this._id); },
    get parentBody() { return this; },
    get paragraphs() {
      var id = this._id, c = coll(ranges(host().Paragraphs(id)));
      c.getFirst = function () { return new Range(host().ParaEdge(id, "first")); };
      c.getLast = function () { return new Range(host().ParaEdge(id, "last")); };
      return c;
    },
    get footnotes() {
      return coll(list(host().Footnotes()).map(function (i) { return { body: new Range(i), type: "Footnote" }; }));
    },
    get font() {
      var id = this._id;
      return { set highlightColor(v) { host().Highlight(id, v); } };
    },
    set hyperlink(url) { host().Hyperlink(this._id, url); },
    search: function (text, o) {
      o = o || {};
      return coll(ranges(host().Search(this._id, text, !!o.matchCase, !!o.matchWholeWord)));
    },
    getRange: function (where) { return new Range(host().Edge(this._id, where || "Whole")); },
    expandTo: function (r) { return new Range(host().Expand(this._id, r._id)); },
    select: function () { host().Select(this._id); },
    insertText: function (text, where) { return new Range(host().InsertText(this._id, text, where)); },
    insertComment: function (text) { host().InsertComment(this._id, text); return { content: text }; },
    getComments: function () {
      return coll(list(host().Comments(this._id)).map(function (t) { return { content: t }; }));
    },
    insertFootnote: function (text) { host().InsertFootnote(this._id, text); },
    insertContentControl: function () { return new ContentControl(host().CcAdd(this._id)); }
  };

  function Document() { }
  Document.prototype = {
    load: function () { return this; },
    get body() { return new Range(host().Body()); },
    getSelection: function () { return new Range(host().Sel()); },
    get contentControls() {
      var c = coll(ccs(host().CcAll()));
      c.getByTag = function (tag) { return coll(ccs(host().CcByTag(tag))); };
      return c;
    },
    get changeTrackingMode() { return host().Track() ? "TrackAll" : "Off"; },
    set changeTrackingMode(m) { host().SetTrack(m !== "Off"); }
  };

  var Word = window.Word = {
    InsertLocation: { replace: "Replace", start: "Start", end: "End", before: "Before", after: "After" },
    ChangeTrackingMode: { off: "Off", trackAll: "TrackAll" },
    run: function (batch) {
      var h = host();
      h.Reset();
      var ctx = { document: new Document(), sync: function () { return Promise.resolve(); } };
      return new Promise(function (resolve) { resolve(batch(ctx)); })
        .then(function (v) { h.EndRun(); return v; }, function (e) { h.EndRun(); throw fail(e); });
    }
  };

  // ---- Office ----
  var ok = "succeeded";
  function done(cb, value) { if (typeof cb === "function") cb({ status: ok, value: value }); }
  function lastFn(args) { for (var i = args.length - 1; i >= 0; i--) if (typeof args[i] === "function") return args[i]; }
  var B64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
  function bytes(b64) {
    var out = [], acc = 0, bits = 0;
    for (var i = 0; i < b64.length; i++) {
      var v = B64.indexOf(b64.charAt(i));
      if (v < 0) continue;
      acc = (acc << 6) | v; bits += 6;
      if (bits >= 8) { bits -= 8; out.push((acc >> bits) & 255); }
    }
    return out;
  }
  var handlers = [];
  var settings = {
    get: function (name) {
      var s = host().VarGet(name);
      if (s === "") return null;
      try { return JSON.parse(s); } catch (e) { return s; }
    },
    set: function (name, value) { host().VarSet(name, JSON.stringify(value)); },
    saveAsync: function () { done(lastFn(arguments)); }
  };
  var doc = {
    get url() { return host().Url(); },
    settings: settings,
    getFileAsync: function (type) {
      var data = bytes(host().Docx());
      done(lastFn(arguments), {
        size: data.length, sliceCount: 1,
        getSliceAsync: function (i, cb) { done(cb, { data: data, index: 0, size: data.length }); },
        closeAsync: function (cb) { done(cb); }
      });
    },
    addHandlerAsync: function (type, h) {
      if (type === "documentSelectionChanged") handlers.push(h);
      done(lastFn(Array.prototype.slice.call(arguments, 2)));
    }
  };
  var ready = false, init = null;
  var Office = window.Office = {
    FileType: { Compressed: "compressed" },
    EventType: { DocumentSelectionChanged: "documentSelectionChanged" },
    AsyncResultStatus: { Succeeded: ok, Failed: "failed" },
    context: {
      document: doc,
      ui: { openBrowserWindow: function (url) { host().Open(url); } },
      get officeTheme() { return { bodyBackgroundColor: host().Theme() }; }
    },
    onReady: function (cb) {
      var info = { host: "Word", platform: "PC" };
      return new Promise(function (resolve) { resolve(info); }).then(function (i) { if (cb) cb(i); return i; });
    },
    get initialize() { return init; },
    set initialize(f) { init = f; if (ready && typeof f === "function") f(""); }
  };
  function start() { ready = true; if (typeof init === "function") init(""); }
  if (typeof document !== "undefined" && document.readyState === "loading")
    document.addEventListener("DOMContentLoaded", start);
  else start();
  // Pane.PollSelection posts "selection" when the selection moves in Word.
  if (window.chrome && chrome.webview && chrome.webview.addEventListener)
    chrome.webview.addEventListener("message", function (e) {
      if (e.data !== "selection") return;
      handlers.forEach(function (h) { h({ type: "documentSelectionChanged", document: doc }); });
    });
})();
