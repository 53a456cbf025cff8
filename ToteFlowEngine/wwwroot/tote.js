// Shared by every ToteFlow screen: calls to the tote server, its live events and small formatting helpers.
'use strict';
const Tote = {
  terminal() { return localStorage.getItem('toteTerminal') || ''; },

  /** Calls the server; a failure throws an Error carrying the server's message, its status and whether to sign in. */
  async api(path, body, method) {
    const opts = { method: method || (body === undefined ? 'GET' : 'POST'), headers: { 'X-Terminal': encodeURIComponent(Tote.terminal()) } };
    if (body !== undefined) { opts.headers['Content-Type'] = 'application/json'; opts.body = typeof body === 'string' ? body : JSON.stringify(body); }
    let res;
    try { res = await fetch(path, opts); } catch (e) { throw Object.assign(new Error('The tote server is not answering. Check the connection and try again.'), { status: 0 }); }
    const data = await res.json().catch(() => ({}));
    if (!res.ok) throw Object.assign(new Error(data.error || 'The tote server answered ' + res.status), { status: res.status, login: !!data.login });
    return data;
  },

  /** Follows the server's live events; "open" also fires after a reconnect, so screens reload what they show.
   *  A page left for another closes its stream (the browser allows six to one server) and reloads if the browser brings it back. */
  events(handlers) {
    const es = new EventSource('/api/events');
    if (handlers.open) es.onopen = handlers.open;
    for (const [name, fn] of Object.entries(handlers)) if (name !== 'open') es.addEventListener(name, e => fn(JSON.parse(e.data || '{}')));
    addEventListener('pagehide', () => es.close());
    addEventListener('pageshow', e => { if (e.persisted) location.reload(); });
    return es;
  },

  esc(s) { return String(s ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c])); },
  money(n) { n = Number(n) || 0; return (n < 0 ? '-£' : '£') + Math.abs(n).toFixed(2); },
  horse(race, no) { const r = race.runners.find(x => x.no === no); return r && r.name ? r.name : 'Horse ' + no; },
  clock(ms) { return `${Math.floor(ms / 60000)}:${String(Math.floor(ms / 1000) % 60).padStart(2, '0')}`; },
  ordinal(n) { return n + (n % 100 >= 11 && n % 100 <= 13 ? 'th' : ({ 1: 'st', 2: 'nd', 3: 'rd' }[n % 10] || 'th')); },
  statusText(race) { return race.abandoned ? 'Abandoned' : { upcoming: 'On sale soon', open: 'Tote open', closed: 'Tote closed', resulted: 'Result' }[race.status] || race.status; },
};
