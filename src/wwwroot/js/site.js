// Speaker Box Designer: the browser side of the page. Every global below is called by name from
// the C# (IJSRuntime) or works by the data attributes the markup carries. Plain script, no build.
(function () {
    'use strict';

    // ---- Storage, desktop mode and downloads ------------------------------------------------

    function load(key) { try { return localStorage.getItem(key); } catch { return null; } }
    function store(key, value) { try { localStorage.setItem(key, value); } catch { /* private mode */ } }

    // App.razor sets the token only in desktop mode (Photino window).
    function desktopToken() { return window.sbdDesktopToken || null; }

    // Saves a Blob under a file name: in desktop mode through the host's native Save dialog,
    // otherwise as a browser download.
    async function saveBlob(fileName, blob) {
        const token = desktopToken();
        if (token) {
            await fetch('desktop/save?name=' + encodeURIComponent(fileName), {
                method: 'POST', headers: { 'X-Desktop-Token': token }, body: blob
            });
            return;
        }
        const url = URL.createObjectURL(blob);
        const a = document.createElement('a');
        a.href = url;
        a.download = fileName;
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(() => URL.revokeObjectURL(url), 10000);
    }

    function canvasBlob(canvas) {
        return new Promise(resolve => canvas.toBlob(resolve, 'image/png'));
    }

    function cssVar(name, fallback) {
        const v = getComputedStyle(document.documentElement).getPropertyValue(name).trim();
        return v || fallback;
    }

    window.downloadInterop = {
        saveText: (fileName, text, mimeType) =>
            saveBlob(fileName, new Blob([text], { type: (mimeType || 'text/plain') + ';charset=utf-8' })),
        saveBase64: (fileName, base64, mimeType) => {
            const bin = atob(base64);
            const bytes = new Uint8Array(bin.length);
            for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
            return saveBlob(fileName, new Blob([bytes], { type: mimeType || 'application/octet-stream' }));
        }
    };

    window.shareInterop = {
        // Answers whether the text reached the clipboard; the page shows the link otherwise.
        copyToClipboard: async (text) => {
            try {
                await navigator.clipboard.writeText(text);
                return true;
            } catch {
                const ta = document.createElement('textarea');
                ta.value = text;
                ta.style.position = 'fixed';
                ta.style.opacity = '0';
                document.body.appendChild(ta);
                ta.select();
                let ok = false;
                try { ok = document.execCommand('copy'); } catch { ok = false; }
                ta.remove();
                return ok;
            }
        }
    };

    // ---- Theme, language, preferences, scrolling ---------------------------------------------

    function applyTheme(theme) {
        document.documentElement.setAttribute('data-theme', theme === 'light' ? 'light' : 'dark');
    }
    applyTheme(load('sbd-theme') || 'dark');

    window.themeInterop = {
        getTheme: () => load('sbd-theme') || 'dark',
        setTheme: (theme) => {
            store('sbd-theme', theme);
            applyTheme(theme);
            // Chart text and grid colours follow the theme.
            Object.values(charts).forEach(c => { themeChart(c.config.options); c.update('none'); });
            Object.values(rooms).forEach(st => { if (st.editor) st.editor.draw(st); });
        }
    };

    window.a11yInterop = {
        setLanguage: (lang) => { document.documentElement.lang = lang || 'en'; }
    };

    window.miniStatsInterop = {
        getPrefs: () => load('sbd-mini-stats'),
        setPrefs: (json) => store('sbd-mini-stats', json)
    };

    window.uiPrefsInterop = {
        get: (key) => load('sbd-ui-' + key),
        set: (key, value) => store('sbd-ui-' + key, value)
    };

    window.scrollInterop = {
        scrollToId: (id) => {
            const el = document.getElementById(id);
            if (el) el.scrollIntoView({ behavior: 'smooth', block: 'start' });
        }
    };

    // The handle between the design column and the results dock. Called on every render, so it
    // wires each handle element once and only re-applies the saved width otherwise.
    window.resizeInterop = {
        initResizer: (handleId, dockId, minPx, maxPx, storageKey) => {
            const handle = document.getElementById(handleId);
            const dock = document.getElementById(dockId);
            if (!handle || !dock) return;
            if (handle.dataset.sbdResizer) return;
            handle.dataset.sbdResizer = '1';
            const clamp = w => Math.max(minPx, Math.min(maxPx, w));
            const saved = parseFloat(load(storageKey));
            if (saved > 0) dock.style.width = clamp(saved) + 'px';
            handle.addEventListener('pointerdown', e => {
                const target = document.getElementById(dockId);
                if (!target) return;
                e.preventDefault();
                handle.setPointerCapture(e.pointerId);
                const startX = e.clientX;
                const startW = target.getBoundingClientRect().width;
                document.body.classList.add('sbd-resizing');
                const move = ev => { target.style.width = clamp(startW + startX - ev.clientX) + 'px'; };
                const up = () => {
                    handle.removeEventListener('pointermove', move);
                    handle.removeEventListener('pointerup', up);
                    handle.removeEventListener('pointercancel', up);
                    document.body.classList.remove('sbd-resizing');
                    store(storageKey, String(Math.round(target.getBoundingClientRect().width)));
                    window.dispatchEvent(new Event('resize'));
                };
                handle.addEventListener('pointermove', move);
                handle.addEventListener('pointerup', up);
                handle.addEventListener('pointercancel', up);
            });
        }
    };

    // ---- Charts (Chart.js 4) ------------------------------------------------------------------

    const charts = {};          // canvas id -> Chart
    const axisOverrides = {};   // canvas id -> { min, max } set in the axis dialog

    function themeChart(options) {
        const text = cssVar('--chart-text', '#c9d1d9');
        const grid = cssVar('--chart-grid', 'rgba(255,255,255,0.1)');
        options.color = text;
        for (const axis of Object.values(options.scales || {})) {
            axis.ticks = Object.assign(axis.ticks || {}, { color: text });
            axis.grid = Object.assign(axis.grid || {}, { color: grid });
            if (axis.title) axis.title.color = text;
        }
        if (options.plugins && options.plugins.legend) {
            options.plugins.legend.labels = Object.assign(options.plugins.legend.labels || {}, { color: text });
        }
    }

    // Log frequency axes: labels at 1, 2 and 5 of each decade, thousands as k (no crowding up to 20 kHz).
    function frequencyTick(v) {
        const m = v / Math.pow(10, Math.floor(Math.log10(v) + 1e-9));
        if (![1, 2, 5].some(k => Math.abs(m - k) < 1e-6)) return '';
        return v >= 1000 ? v / 1000 + 'k' : String(v);
    }

    function drawVerticalLine(chart, hz, color, label) {
        const x = chart.scales.x;
        const area = chart.chartArea;
        if (!x || !area || !(hz > 0)) return;
        const px = x.getPixelForValue(hz);
        if (!(px >= area.left && px <= area.right)) return;
        const ctx = chart.ctx;
        ctx.save();
        ctx.strokeStyle = color;
        ctx.lineWidth = 1;
        ctx.setLineDash([4, 4]);
        ctx.beginPath();
        ctx.moveTo(px, area.top);
        ctx.lineTo(px, area.bottom);
        ctx.stroke();
        if (label) {
            ctx.setLineDash([]);
            ctx.fillStyle = color;
            ctx.font = '11px sans-serif';
            ctx.fillText(label, px + 3, area.top + 12);
        }
        ctx.restore();
    }

    if (window.Chart) {
        Chart.register(
            {
                // Vertical room-mode lines: options { lines: [{ hz, color }] }.
                id: 'roomModeAnnotations',
                afterDatasetsDraw(chart, args, opts) {
                    for (const line of (opts && opts.lines) || []) drawVerticalLine(chart, line.hz, line.color);
                }
            },
            {
                // Y bounds: ceilingDb fixes the top, maxRangeDb caps the visible span (0 = not set).
                // A range the user set in the axis dialog wins. The bounds are kept exact after
                // Chart.js rounds its ticks.
                id: 's11YBounds',
                afterDataLimits(chart, args, opts) {
                    const scale = args.scale;
                    scale.sbdBounds = null;
                    if (scale.axis !== 'y' || !opts || axisOverrides[chart.canvas.id]) return;
                    const ceiling = Number(opts.ceilingDb) || 0;
                    const range = Number(opts.maxRangeDb) || 0;
                    if (!(ceiling > 0) && !(range > 0 && scale.max - scale.min > range)) return;
                    const max = ceiling > 0 ? ceiling : Math.ceil(scale.max / 5) * 5;
                    const min = range > 0 && max - scale.min > range ? max - range : null;
                    scale.sbdBounds = { min: min, max: max };
                    if (min !== null) scale.min = min;
                    scale.max = max;
                },
                afterBuildTicks(chart, args) {
                    const scale = args.scale, b = scale.sbdBounds;
                    if (!b) return;
                    if (b.min !== null) scale.min = b.min;
                    scale.max = b.max;
                    scale.ticks = scale.ticks.filter(t => t.value >= scale.min && t.value <= b.max);
                }
            },
            {
                // The F3 marker: options { x, label }.
                id: 'sbdMarker',
                afterDatasetsDraw(chart, args, opts) {
                    if (opts && opts.x > 0) drawVerticalLine(chart, opts.x, cssVar('--marker', '#f1c40f'), opts.label);
                }
            });
    }

    // An HTML legend under the canvas (<canvasId>-legend), clickable to show or hide a series.
    function renderLegend(chart, el) {
        el.innerHTML = '';
        chart.data.datasets.forEach((ds, i) => {
            const item = document.createElement('button');
            item.type = 'button';
            item.className = 'chart-legend-item' + (chart.isDatasetVisible(i) ? '' : ' off');
            const swatch = document.createElement('span');
            swatch.className = 'chart-legend-swatch';
            swatch.style.background = ds.borderColor || ds.backgroundColor;
            item.append(swatch, document.createTextNode(ds.label || ''));
            item.addEventListener('click', () => {
                chart.setDatasetVisibility(i, !chart.isDatasetVisible(i));
                chart.update('none');
                renderLegend(chart, el);
            });
            el.appendChild(item);
        });
    }

    function applyOverride(canvasId, options) {
        const y = (options.scales = options.scales || {}).y = options.scales.y || {};
        const o = axisOverrides[canvasId];
        y.min = o && o.min !== null ? o.min : undefined;
        y.max = o && o.max !== null ? o.max : undefined;
    }

    window.chartInterop = {
        // marker: { markerX, markerLabel } or { f3 } — a vertical marker line on the chart.
        renderChart: (canvasId, config, marker) => {
            window.chartInterop.destroyChart(canvasId);
            const canvas = document.getElementById(canvasId);
            if (!canvas || !window.Chart || !config) return;
            const options = config.options = config.options || {};
            const plugins = options.plugins = options.plugins || {};
            // Plugins sent as null are left at their defaults (off).
            for (const k of Object.keys(plugins)) if (plugins[k] === null) delete plugins[k];
            if (marker) {
                const x = marker.markerX !== undefined ? marker.markerX : marker.f3;
                plugins.sbdMarker = { x: x, label: marker.markerLabel || 'F3' };
            }
            applyOverride(canvasId, options);
            themeChart(options);
            const x = options.scales.x;
            if (x && x.type === 'logarithmic') Object.assign(x.ticks, { callback: frequencyTick, autoSkip: false, maxRotation: 0 });
            const legendEl = document.getElementById(canvasId + '-legend');
            const legendWanted = !!(plugins.legend && plugins.legend.display);
            if (legendEl) {
                plugins.legend = Object.assign(plugins.legend || {}, { display: false });
                legendEl.innerHTML = '';
            }
            try {
                const chart = new Chart(canvas, config);
                chart.sbdLegendWanted = legendWanted;
                charts[canvasId] = chart;
                if (legendEl && legendWanted) renderLegend(chart, legendEl);
            } catch (e) {
                console.warn('chart ' + canvasId + ':', e);
            }
        },
        destroyChart: (canvasId) => {
            const chart = charts[canvasId];
            delete charts[canvasId];
            if (chart) chart.destroy();
            const canvas = document.getElementById(canvasId);
            const other = canvas && window.Chart ? Chart.getChart(canvas) : null;
            if (other) other.destroy();
            const legendEl = document.getElementById(canvasId + '-legend');
            if (legendEl) legendEl.innerHTML = '';
        }
    };

    async function saveChartPng(canvasId, name) {
        const chart = charts[canvasId];
        if (!chart) return;
        // The picture carries its legend and an opaque background.
        const legend = chart.config.options.plugins.legend;
        const wasShown = legend.display;
        if (chart.sbdLegendWanted) { legend.display = true; chart.update('none'); }
        const out = document.createElement('canvas');
        out.width = chart.canvas.width;
        out.height = chart.canvas.height;
        const ctx = out.getContext('2d');
        ctx.fillStyle = cssVar('--surface', '#161b22');
        ctx.fillRect(0, 0, out.width, out.height);
        ctx.drawImage(chart.canvas, 0, 0);
        if (legend.display !== wasShown) { legend.display = wasShown; chart.update('none'); }
        const blob = await canvasBlob(out);
        if (blob) await saveBlob((name || canvasId) + '.png', blob);
    }

    // The axis-range dialog, worded by the texts on #chart-axis-texts.
    function openAxisDialog(canvasId) {
        const chart = charts[canvasId];
        const texts = (document.getElementById('chart-axis-texts') || {}).dataset || {};
        const dlg = document.createElement('dialog');
        dlg.className = 'axis-dialog';
        const current = axisOverrides[canvasId] || {};
        const y = chart ? chart.scales.y : null;
        const fmt = v => (v === null || v === undefined || !isFinite(v)) ? '' : String(Math.round(v * 100) / 100);
        dlg.innerHTML =
            '<form method="dialog"><h3></h3><p class="help"></p>' +
            '<div class="row"><label class="field"><span></span><input type="number" step="any" name="min"></label>' +
            '<label class="field"><span></span><input type="number" step="any" name="max"></label></div>' +
            '<p class="field-error" hidden></p>' +
            '<div class="row"><button type="submit" value="apply"></button>' +
            '<button type="submit" value="auto" class="secondary"></button></div></form>';
        dlg.querySelector('h3').textContent = texts.title || 'Y axis';
        dlg.querySelector('.help').textContent = texts.help || '';
        const spans = dlg.querySelectorAll('label span');
        spans[0].textContent = texts.min || 'Min';
        spans[1].textContent = texts.max || 'Max';
        const minIn = dlg.querySelector('[name=min]');
        const maxIn = dlg.querySelector('[name=max]');
        minIn.value = fmt(current.min !== undefined ? current.min : y && y.min);
        maxIn.value = fmt(current.max !== undefined ? current.max : y && y.max);
        const buttons = dlg.querySelectorAll('button');
        buttons[0].textContent = texts.apply || 'Apply';
        buttons[1].textContent = texts.auto || 'Auto';
        const error = dlg.querySelector('.field-error');
        error.textContent = texts.invalid || 'Invalid range';
        dlg.querySelector('form').addEventListener('submit', e => {
            if (e.submitter && e.submitter.value === 'auto') {
                delete axisOverrides[canvasId];
            } else {
                const min = minIn.value === '' ? null : Number(minIn.value);
                const max = maxIn.value === '' ? null : Number(maxIn.value);
                if ((min !== null && !isFinite(min)) || (max !== null && !isFinite(max)) ||
                    (min !== null && max !== null && min >= max)) {
                    e.preventDefault();
                    error.hidden = false;
                    return;
                }
                if (min === null && max === null) delete axisOverrides[canvasId];
                else axisOverrides[canvasId] = { min: min, max: max };
            }
            const c = charts[canvasId];
            if (c) { applyOverride(canvasId, c.config.options); c.update('none'); }
        });
        dlg.addEventListener('close', () => dlg.remove());
        document.body.appendChild(dlg);
        dlg.showModal();
    }

    function resetAllAxes() {
        for (const id of Object.keys(axisOverrides)) delete axisOverrides[id];
        for (const [id, c] of Object.entries(charts)) { applyOverride(id, c.config.options); c.update('none'); }
    }

    // An SVG drawing saved with the styles the page gives it, so the file stands alone.
    async function saveSvg(button) {
        const selector = button.getAttribute('data-save-svg');
        const block = button.closest(selector) || document.querySelector(selector);
        const svg = block && (block.matches('svg') ? block : block.querySelector('svg'));
        if (!svg) return;
        const clone = svg.cloneNode(true);
        const props = ['fill', 'stroke', 'stroke-width', 'stroke-dasharray', 'opacity', 'fill-opacity',
            'font-size', 'font-family', 'font-weight', 'text-anchor', 'dominant-baseline'];
        const src = [svg, ...svg.querySelectorAll('*')];
        const dst = [clone, ...clone.querySelectorAll('*')];
        src.forEach((el, i) => {
            const cs = getComputedStyle(el);
            dst[i].setAttribute('style', props.map(p => p + ':' + cs.getPropertyValue(p)).join(';') +
                ';' + (el.getAttribute('style') || ''));
        });
        clone.setAttribute('xmlns', 'http://www.w3.org/2000/svg');
        const text = '<?xml version="1.0" encoding="UTF-8"?>\n' + new XMLSerializer().serializeToString(clone);
        await saveBlob((button.getAttribute('data-save-name') || 'drawing') + '.svg',
            new Blob([text], { type: 'image/svg+xml' }));
    }

    // ---- Room plan (footprint) and side view canvases -----------------------------------------

    const rooms = {};   // canvas id -> editor state
    const MARKER_LABELS = { speaker: 'S1', speaker2: 'S2', speaker3: 'S3', speaker4: 'S4', listener: 'L' };

    function roomState(canvasId) {
        return rooms[canvasId] || (rooms[canvasId] = { snap: false, view: null, drag: null });
    }

    // Pointer position in canvas pixels (the canvas may be scaled by CSS).
    function canvasPoint(canvas, e) {
        const r = canvas.getBoundingClientRect();
        return { x: (e.clientX - r.left) * canvas.width / (r.width || 1), y: (e.clientY - r.top) * canvas.height / (r.height || 1) };
    }

    function editorColors() {
        return {
            bg: cssVar('--canvas-bg', '#0d1117'), grid: cssVar('--chart-grid', 'rgba(255,255,255,0.08)'),
            text: cssVar('--chart-text', '#c9d1d9'), room: cssVar('--accent', '#4f8cff'),
            speaker: '#4f8cff', listener: '#ff8c42'
        };
    }

    // The drawing buffer follows the displayed size, so text, markers and hit radii are in CSS pixels.
    function fitCanvas(c) {
        const w = Math.round(c.clientWidth);
        if (w > 0 && c.width !== w) { c.height = Math.round(w * c.height / c.width); c.width = w; }
    }

    function drawMarker(ctx, x, y, which, colors) {
        const listener = which === 'listener';
        ctx.fillStyle = listener ? colors.listener : colors.speaker;
        ctx.strokeStyle = colors.bg;
        ctx.lineWidth = 2;
        ctx.beginPath();
        if (listener) ctx.arc(x, y, 9, 0, Math.PI * 2);
        else ctx.rect(x - 8, y - 8, 16, 16);
        ctx.fill();
        ctx.stroke();
        ctx.fillStyle = '#fff';
        ctx.font = 'bold 9px sans-serif';
        ctx.textAlign = 'center';
        ctx.textBaseline = 'middle';
        ctx.fillText(MARKER_LABELS[which] || '', x, y + 0.5);
    }

    // Wires pointer handling to a canvas once; hit/drag/drop come from the editor.
    function wireCanvas(st, canvas, editor) {
        st.editor = editor;
        if (st.canvas === canvas) return;
        st.canvas = canvas;
        canvas.style.touchAction = 'none';
        canvas.addEventListener('pointerdown', e => {
            const p = canvasPoint(canvas, e);
            st.drag = editor.hit(st, p);
            if (!st.drag) return;
            st.drag.start = p;
            st.drag.moved = false;
            canvas.setPointerCapture(e.pointerId);
            e.preventDefault();
        });
        canvas.addEventListener('pointermove', e => {
            const p = canvasPoint(canvas, e);
            if (!st.drag) {
                canvas.style.cursor = editor.hit(st, p) ? 'grab' : 'default';
                return;
            }
            st.drag.moved = true;
            editor.move(st, p);
            editor.draw(st);
        });
        const end = () => {
            const drag = st.drag;
            st.drag = null;
            if (drag && drag.moved) editor.drop(st, drag);
            if (st.pending) { Object.assign(st, st.pending); st.pending = null; }
            editor.draw(st);
        };
        canvas.addEventListener('pointerup', end);
        canvas.addEventListener('pointercancel', end);
        if (editor.wheel) canvas.addEventListener('wheel', e => editor.wheel(st, e, canvasPoint(canvas, e)), { passive: false });
    }

    function callBack(st, method, ...args) {
        if (st.ref) st.ref.invokeMethodAsync(method, ...args).catch(err => console.warn(method, err));
    }

    const footprint = {
        // The view maps cm to canvas pixels: fitted to the room unless the user panned or zoomed.
        view(st) {
            if (st.view) return st.view;
            if (st.drag && st.drag.view) return st.drag.view;
            const c = st.canvas, pts = st.polygon || [];
            const xs = pts.map(p => p.x), ys = pts.map(p => p.y);
            const minX = Math.min(0, ...xs), maxX = Math.max(100, ...xs), minY = Math.min(0, ...ys), maxY = Math.max(100, ...ys);
            const margin = 36;
            const scale = Math.min((c.width - 2 * margin) / (maxX - minX), (c.height - 2 * margin) / (maxY - minY));
            return {
                scale: scale,
                ox: (c.width - (maxX - minX) * scale) / 2 - minX * scale,
                oy: (c.height - (maxY - minY) * scale) / 2 - minY * scale
            };
        },
        toPx(v, p) { return { x: v.ox + p.x * v.scale, y: v.oy + p.y * v.scale }; },
        toCm(v, p) { return { x: (p.x - v.ox) / v.scale, y: (p.y - v.oy) / v.scale }; },
        markerList(st) {
            return Object.entries(st.markers || {}).filter(([, m]) => m && isFinite(m.x) && isFinite(m.y));
        },
        hit(st, p) {
            const v = footprint.view(st);
            const near = (q, r) => Math.hypot(q.x - p.x, q.y - p.y) <= r;
            const markers = footprint.markerList(st);
            for (let i = markers.length - 1; i >= 0; i--) {
                if (near(footprint.toPx(v, markers[i][1]), 11)) return { kind: 'marker', which: markers[i][0], view: v };
            }
            const pts = st.polygon || [];
            for (let i = 0; i < pts.length; i++) {
                if (near(footprint.toPx(v, pts[i]), 9)) return { kind: 'vertex', index: i, view: v };
            }
            return { kind: 'pan', view: v, origin: { ox: v.ox, oy: v.oy } };
        },
        move(st, p) {
            const d = st.drag, v = d.view;
            if (d.kind === 'pan') {
                st.view = { scale: v.scale, ox: d.origin.ox + p.x - d.start.x, oy: d.origin.oy + p.y - d.start.y };
                d.view = st.view;
                return;
            }
            const cm = footprint.toCm(v, p);
            cm.x = Math.max(0, Math.round(cm.x));
            cm.y = Math.max(0, Math.round(cm.y));
            if (d.kind === 'marker') {
                st.markers[d.which] = cm;
                return;
            }
            const pts = st.polygon, n = pts.length;
            if (st.snap) {
                // Right-angle snap: line the corner up with a neighbour when it is within 10 px.
                const tol = 10 / v.scale;
                for (const q of [pts[(d.index + n - 1) % n], pts[(d.index + 1) % n]]) {
                    if (Math.abs(cm.x - q.x) < tol) cm.x = q.x;
                    if (Math.abs(cm.y - q.y) < tol) cm.y = q.y;
                }
            }
            pts[d.index] = cm;
        },
        drop(st, d) {
            if (d.kind === 'marker') {
                const m = st.markers[d.which];
                callBack(st, 'OnPolygonMarkerMoved', d.which, m.x, m.y);
            } else if (d.kind === 'vertex') {
                callBack(st, 'OnPolygonVerticesChanged', JSON.stringify(st.polygon.map(p => ({ x: p.x, y: p.y }))));
            }
        },
        wheel(st, e, p) {
            e.preventDefault();
            const v = footprint.view(st);
            const k = e.deltaY < 0 ? 1.15 : 1 / 1.15;
            st.view = { scale: v.scale * k, ox: p.x - (p.x - v.ox) * k, oy: p.y - (p.y - v.oy) * k };
            footprint.draw(st);
        },
        draw(st) {
            const c = st.canvas;
            if (!c || !c.isConnected) return;
            fitCanvas(c);
            const ctx = c.getContext('2d'), v = footprint.view(st), col = editorColors();
            ctx.fillStyle = col.bg;
            ctx.fillRect(0, 0, c.width, c.height);
            // A 50 cm grid, stronger every metre.
            const tl = footprint.toCm(v, { x: 0, y: 0 }), br = footprint.toCm(v, { x: c.width, y: c.height });
            ctx.lineWidth = 1;
            for (let g = Math.floor(tl.x / 50) * 50; g <= br.x; g += 50) {
                const x = footprint.toPx(v, { x: g, y: 0 }).x;
                ctx.strokeStyle = g % 100 === 0 ? col.grid : 'rgba(127,127,127,0.06)';
                ctx.beginPath(); ctx.moveTo(x, 0); ctx.lineTo(x, c.height); ctx.stroke();
            }
            for (let g = Math.floor(tl.y / 50) * 50; g <= br.y; g += 50) {
                const y = footprint.toPx(v, { x: 0, y: g }).y;
                ctx.strokeStyle = g % 100 === 0 ? col.grid : 'rgba(127,127,127,0.06)';
                ctx.beginPath(); ctx.moveTo(0, y); ctx.lineTo(c.width, y); ctx.stroke();
            }
            const pts = (st.polygon || []).map(p => footprint.toPx(v, p));
            if (pts.length >= 3) {
                ctx.beginPath();
                pts.forEach((p, i) => i ? ctx.lineTo(p.x, p.y) : ctx.moveTo(p.x, p.y));
                ctx.closePath();
                ctx.fillStyle = 'rgba(79,140,255,0.12)';
                ctx.fill();
                ctx.strokeStyle = col.room;
                ctx.lineWidth = 2;
                ctx.stroke();
                // Edge lengths in cm at each edge's middle.
                ctx.fillStyle = col.text;
                ctx.font = '11px sans-serif';
                ctx.textAlign = 'center';
                ctx.textBaseline = 'middle';
                const cm = st.polygon;
                for (let i = 0; i < pts.length; i++) {
                    const j = (i + 1) % pts.length;
                    const len = Math.hypot(cm[j].x - cm[i].x, cm[j].y - cm[i].y);
                    if (Math.hypot(pts[j].x - pts[i].x, pts[j].y - pts[i].y) > 40) {
                        ctx.fillText(Math.round(len) + ' cm', (pts[i].x + pts[j].x) / 2, (pts[i].y + pts[j].y) / 2 - 9);
                    }
                }
                ctx.fillStyle = col.room;
                for (const p of pts) ctx.fillRect(p.x - 4, p.y - 4, 8, 8);
            }
            for (const [which, m] of footprint.markerList(st)) {
                const p = footprint.toPx(v, m);
                drawMarker(ctx, p.x, p.y, which, col);
            }
        }
    };

    window.roomFootprintInterop = {
        init: (canvasId, dotNetRef) => {
            const canvas = document.getElementById(canvasId);
            if (!canvas) return;
            const st = roomState(canvasId);
            st.ref = dotNetRef;
            wireCanvas(st, canvas, footprint);
        },
        setSnap: (canvasId, snap) => { roomState(canvasId).snap = !!snap; },
        // polygon: [{x,y}] cm; markers: { speaker, speaker2..4 (or null), listener }.
        render: (canvasId, polygon, markers) => {
            const st = roomState(canvasId);
            const data = { polygon: (polygon || []).map(p => ({ x: p.x, y: p.y })), markers: Object.assign({}, markers) };
            if (st.drag) st.pending = data; else Object.assign(st, data);
            const canvas = document.getElementById(canvasId);
            if (canvas && st.canvas !== canvas) wireCanvas(st, canvas, footprint);
            footprint.draw(st);
        },
        resetView: (canvasId) => {
            const st = roomState(canvasId);
            st.view = null;
            footprint.draw(st);
        }
    };

    const sideView = {
        // Depth runs left to right, height bottom to top, with headroom above the ceiling so it can
        // be dragged up.
        view(st) {
            if (st.drag && st.drag.view) return st.drag.view;
            const c = st.canvas, m = st.model || {};
            const d0 = Math.min(0, m.depthMinCm || 0), d1 = Math.max(d0 + 100, m.depthMaxCm || 0);
            const h = Math.max(100, m.heightCm || 0) * 1.3;
            const margin = 30;
            const scale = Math.min((c.width - 2 * margin) / (d1 - d0), (c.height - 2 * margin) / h);
            return { scale: scale, ox: (c.width - (d1 - d0) * scale) / 2 - d0 * scale, base: c.height - margin };
        },
        toPx(v, depth, z) { return { x: v.ox + depth * v.scale, y: v.base - z * v.scale }; },
        markerList(st) {
            return Object.entries((st.model && st.model.markers) || {})
                .filter(([, m]) => m && isFinite(m.depthCm) && isFinite(m.zCm));
        },
        hit(st, p) {
            if (!st.model) return null;
            const v = sideView.view(st), m = st.model;
            const markers = sideView.markerList(st);
            for (let i = markers.length - 1; i >= 0; i--) {
                const q = sideView.toPx(v, markers[i][1].depthCm, markers[i][1].zCm);
                if (Math.hypot(q.x - p.x, q.y - p.y) <= 11) return { kind: 'marker', which: markers[i][0], view: v };
            }
            const top = sideView.toPx(v, m.depthMinCm, m.heightCm);
            const right = sideView.toPx(v, m.depthMaxCm, 0).x;
            if (Math.abs(p.y - top.y) <= 7 && p.x >= top.x - 7 && p.x <= right + 7) return { kind: 'ceiling', view: v };
            return null;
        },
        move(st, p) {
            const d = st.drag, v = d.view;
            const z = Math.max(0, Math.round((v.base - p.y) / v.scale));
            if (d.kind === 'ceiling') st.model.heightCm = Math.max(50, z);
            else st.model.markers[d.which].zCm = Math.min(z, st.model.heightCm);
        },
        drop(st, d) {
            if (d.kind === 'ceiling') callBack(st, 'OnSideViewHeightChanged', st.model.heightCm);
            else callBack(st, 'OnSideViewMarkerHeightChanged', d.which, st.model.markers[d.which].zCm);
        },
        draw(st) {
            const c = st.canvas;
            if (!c || !c.isConnected || !st.model) return;
            fitCanvas(c);
            const ctx = c.getContext('2d'), v = sideView.view(st), col = editorColors(), m = st.model;
            ctx.fillStyle = col.bg;
            ctx.fillRect(0, 0, c.width, c.height);
            const a = sideView.toPx(v, m.depthMinCm, m.heightCm), b = sideView.toPx(v, m.depthMaxCm, 0);
            ctx.fillStyle = 'rgba(79,140,255,0.12)';
            ctx.fillRect(a.x, a.y, b.x - a.x, b.y - a.y);
            ctx.strokeStyle = col.room;
            ctx.lineWidth = 2;
            ctx.strokeRect(a.x, a.y, b.x - a.x, b.y - a.y);
            // The ceiling is the handle for the room height.
            ctx.lineWidth = 4;
            ctx.beginPath(); ctx.moveTo(a.x, a.y); ctx.lineTo(b.x, a.y); ctx.stroke();
            ctx.fillStyle = col.text;
            ctx.font = '11px sans-serif';
            ctx.textAlign = 'left';
            ctx.textBaseline = 'bottom';
            ctx.fillText(Math.round(m.heightCm) + ' cm', a.x + 4, a.y - 4);
            for (const [which, mk] of sideView.markerList(st)) {
                const p = sideView.toPx(v, mk.depthCm, mk.zCm);
                ctx.strokeStyle = 'rgba(127,127,127,0.35)';
                ctx.lineWidth = 1;
                ctx.beginPath(); ctx.moveTo(p.x, p.y); ctx.lineTo(p.x, b.y); ctx.stroke();
                drawMarker(ctx, p.x, p.y, which, col);
            }
        }
    };

    window.roomSideViewInterop = {
        init: (canvasId, dotNetRef) => {
            const canvas = document.getElementById(canvasId);
            if (!canvas) return;
            const st = roomState(canvasId);
            st.ref = dotNetRef;
            wireCanvas(st, canvas, sideView);
        },
        // model: { depthMinCm, depthMaxCm, heightCm, markers: { speaker: { depthCm, zCm }, ... } }.
        render: (canvasId, model) => {
            const st = roomState(canvasId);
            const data = { model: JSON.parse(JSON.stringify(model || {})) };
            data.model.markers = data.model.markers || {};
            if (st.drag) st.pending = data; else Object.assign(st, data);
            const canvas = document.getElementById(canvasId);
            if (canvas && st.canvas !== canvas) wireCanvas(st, canvas, sideView);
            sideView.draw(st);
        }
    };

    // ---- Cabinet 3-D view (three.js, loaded on first use) -------------------------------------

    const views3d = {};   // container id -> view
    let threeModules = null;

    function loadThree() {
        threeModules = threeModules || Promise.all([
            import('three'), import('three/addons/controls/OrbitControls.js')
        ]).then(([three, orbit]) => ({ THREE: three, OrbitControls: orbit.OrbitControls }));
        return threeModules;
    }

    function webGlAvailable() {
        try {
            const c = document.createElement('canvas');
            return !!(window.WebGLRenderingContext && (c.getContext('webgl2') || c.getContext('webgl')));
        } catch { return false; }
    }

    function textSprite(THREE, text, heightCm, color) {
        const c = document.createElement('canvas');
        const ctx = c.getContext('2d');
        ctx.font = 'bold 48px sans-serif';
        c.width = Math.ceil(ctx.measureText(text).width) + 24;
        c.height = 64;
        ctx.font = 'bold 48px sans-serif';
        ctx.fillStyle = color;
        ctx.textBaseline = 'middle';
        ctx.fillText(text, 12, 34);
        const tex = new THREE.CanvasTexture(c);
        tex.colorSpace = THREE.SRGBColorSpace;
        const sprite = new THREE.Sprite(new THREE.SpriteMaterial({ map: tex, depthTest: false, transparent: true, alphaTest: 0.05 }));
        sprite.scale.set(heightCm * c.width / c.height, heightCm, 1);
        sprite.renderOrder = 10;
        return sprite;
    }

    // A closed path of a hole in panel face coordinates (u, v).
    function holePath(THREE, h) {
        const path = new THREE.Path();
        if (h.outline && h.outline.length > 2) {
            h.outline.forEach((p, i) => i ? path.lineTo(h.u + p[0], h.v + p[1]) : path.moveTo(h.u + p[0], h.v + p[1]));
            path.closePath();
        } else if (!(h.radius > 0) && h.halfWidth > 0 && h.halfHeight > 0) {
            path.moveTo(h.u - h.halfWidth, h.v - h.halfHeight);
            path.lineTo(h.u + h.halfWidth, h.v - h.halfHeight);
            path.lineTo(h.u + h.halfWidth, h.v + h.halfHeight);
            path.lineTo(h.u - h.halfWidth, h.v + h.halfHeight);
            path.closePath();
        } else {
            path.absarc(h.u, h.v, h.radius, 0, Math.PI * 2, true);
        }
        return path;
    }

    // One board: its face (u, v) with the through holes cut, extruded through its thickness and
    // turned so that u, v and the thickness match the scene's axes (see CabinetScene.CutHole).
    function panelObject(THREE, panel, materials) {
        const s = panel.size;
        const [w, h, t] = panel.axis === 0 ? [s[2], s[1], s[0]] : panel.axis === 1 ? [s[0], s[2], s[1]] : [s[0], s[1], s[2]];
        const shape = new THREE.Shape();
        shape.moveTo(-w / 2, -h / 2);
        shape.lineTo(w / 2, -h / 2);
        shape.lineTo(w / 2, h / 2);
        shape.lineTo(-w / 2, h / 2);
        shape.closePath();
        const pockets = [];
        for (const hole of panel.holes || []) {
            if (hole.depth > 0) pockets.push(hole); else shape.holes.push(holePath(THREE, hole));
        }
        const geo = new THREE.ExtrudeGeometry(shape, { depth: t, bevelEnabled: false, curveSegments: 32 });
        geo.translate(0, 0, -t / 2);
        const group = new THREE.Group();
        group.add(new THREE.Mesh(geo, materials.panel));
        group.add(new THREE.LineSegments(new THREE.EdgesGeometry(geo, 30), materials.edge));
        // Blind pockets are outlined on the face they are cut from.
        for (const p of pockets) {
            const pts = holePath(THREE, p).getPoints(48).map(q => new THREE.Vector3(q.x, q.y, (p.fromPlus ? 1 : -1) * (t / 2 + 0.02)));
            group.add(new THREE.LineLoop(new THREE.BufferGeometry().setFromPoints(pts), materials.edge));
        }
        if (panel.axis === 0) group.rotation.y = Math.PI / 2;
        else if (panel.axis === 1) group.rotation.x = -Math.PI / 2;
        group.position.set(panel.center[0], panel.center[1], panel.center[2]);
        return group;
    }

    // A driver, tweeter or port: a body along its axis from the front point, with its flange.
    function partObject(THREE, part, materials) {
        const group = new THREE.Group();
        const axis = new THREE.Vector3(part.axis[0], part.axis[1], part.axis[2]).normalize();
        const front = new THREE.Vector3(part.front[0], part.front[1], part.front[2]);
        const port = /port/i.test(part.kind);
        const material = part.warn ? materials.warn : port ? materials.port : materials.driver;
        const length = Math.max(part.length, 0.5);
        if (part.frontRadius > 0) {
            const body = new THREE.Mesh(new THREE.CylinderGeometry(part.frontRadius, Math.max(part.backRadius, 0.1), length, 40, 1, port), material);
            body.quaternion.setFromUnitVectors(new THREE.Vector3(0, 1, 0), axis.clone().negate());
            body.position.copy(front).addScaledVector(axis, length / 2);
            group.add(body);
        }
        const flangeR = Math.max(part.flangeRadius, 0);
        if (flangeR > part.frontRadius || (part.flangeOutline && part.flangeOutline.length > 2)) {
            let geo;
            if (part.flangeOutline && part.flangeOutline.length > 2) {
                const shape = new THREE.Shape(part.flangeOutline.map(p => new THREE.Vector2(p[0], p[1])));
                if (part.frontRadius > 0) shape.holes.push(holePath(THREE, { u: 0, v: 0, radius: part.frontRadius }));
                geo = new THREE.ExtrudeGeometry(shape, { depth: 0.5, bevelEnabled: false });
                geo.translate(0, 0, -0.25);
                geo.rotateX(Math.PI / 2);
            } else {
                geo = new THREE.CylinderGeometry(flangeR, flangeR, 0.5, 48);
            }
            const flange = new THREE.Mesh(geo, part.warn ? materials.warn : materials.flange);
            flange.quaternion.setFromUnitVectors(new THREE.Vector3(0, 1, 0), axis.clone().negate());
            // A rebated flange sits in its pocket, just proud of the face; otherwise it lies on it.
            flange.position.copy(front).addScaledVector(axis, Math.max(part.recess, 0) - 0.3);
            group.add(flange);
        }
        return group;
    }

    function buildCabinet(v, data, mode) {
        const THREE = v.THREE;
        for (const child of [...v.root.children]) {
            v.root.remove(child);
            child.traverse(o => { if (o.geometry) o.geometry.dispose(); if (o.material && o.material.map) o.material.map.dispose(); });
        }
        const xray = mode === 'xray', exploded = mode === 'exploded';
        const size = data.size || [40, 60, 30];
        const maxSize = Math.max(...size, 1);
        const planes = (!exploded && data.clipPlanes ? data.clipPlanes : [])
            .map(p => new THREE.Plane(new THREE.Vector3(p[0], p[1], p[2]), p[3]));
        const m = v.materials;
        m.panel.transparent = xray;
        m.panel.opacity = xray ? 0.18 : 1;
        m.panel.depthWrite = !xray;
        m.panel.clippingPlanes = planes;
        m.edge.clippingPlanes = planes;
        m.panel.needsUpdate = true;
        const spread = exploded ? maxSize * 0.35 : 0;
        for (const panel of data.panels || []) {
            const obj = panelObject(THREE, panel, m);
            const e = panel.explode || [0, 0, 0];
            obj.position.x += e[0] * spread; obj.position.y += e[1] * spread; obj.position.z += e[2] * spread;
            v.root.add(obj);
        }
        for (const part of data.parts || []) {
            const obj = partObject(THREE, part, m);
            const e = part.explode || [0, 0, 0];
            obj.position.set(e[0] * spread * 2, e[1] * spread * 2, e[2] * spread * 2);
            v.root.add(obj);
        }
        // Inside the box: chamber names and the line's path, seen in the x-ray and exploded views.
        if (xray || exploded) {
            for (const label of data.chambers || []) {
                const s = textSprite(THREE, label.text, maxSize * 0.05, '#ffd166');
                s.position.set(label.at[0], label.at[1], label.at[2]);
                v.root.add(s);
            }
            if (data.linePath && data.linePath.length > 1) {
                const pts = data.linePath.map(p => new THREE.Vector3(p[0], p[1], p[2]));
                const line = new THREE.Line(new THREE.BufferGeometry().setFromPoints(pts), m.line);
                line.renderOrder = 5;
                v.root.add(line);
            }
        }
        v.dims.textContent = (data.dimensions || []).join('  ·  ');
        v.maxSize = maxSize * (exploded ? 1.6 : 1);
    }

    function resetCamera(v) {
        const d = v.maxSize * 2.4;
        v.camera.position.set(d * 0.55, d * 0.45, d * 0.85);
        v.camera.near = v.maxSize / 100;
        v.camera.far = v.maxSize * 50;
        v.camera.updateProjectionMatrix();
        v.controls.target.set(0, 0, 0);
        v.controls.update();
    }

    function createView(el, THREE, OrbitControls) {
        el.innerHTML = '';
        el.classList.remove('cabinet3d-nowebgl');
        const renderer = new THREE.WebGLRenderer({ antialias: true, alpha: true, preserveDrawingBuffer: true });
        renderer.localClippingEnabled = true;
        renderer.setPixelRatio(window.devicePixelRatio || 1);
        el.appendChild(renderer.domElement);
        const dims = document.createElement('div');
        dims.className = 'cabinet3d-dims';
        el.appendChild(dims);
        const scene = new THREE.Scene();
        scene.add(new THREE.HemisphereLight(0xffffff, 0x445566, 1.6));
        const sun = new THREE.DirectionalLight(0xffffff, 1.6);
        sun.position.set(1, 2, 3);
        scene.add(sun);
        const root = new THREE.Group();
        scene.add(root);
        const camera = new THREE.PerspectiveCamera(35, 1, 1, 10000);
        const controls = new OrbitControls(camera, renderer.domElement);
        const v = {
            el, THREE, renderer, scene, camera, controls, root, dims, maxSize: 100,
            materials: {
                panel: new THREE.MeshStandardMaterial({ color: 0xc8a273, roughness: 0.8, side: THREE.DoubleSide }),
                edge: new THREE.LineBasicMaterial({ color: 0x3b2a17 }),
                driver: new THREE.MeshStandardMaterial({ color: 0x5a616b, roughness: 0.6, metalness: 0.2 }),
                flange: new THREE.MeshStandardMaterial({ color: 0x202327, roughness: 0.5 }),
                port: new THREE.MeshStandardMaterial({ color: 0x1c1c1c, roughness: 0.7, side: THREE.DoubleSide }),
                warn: new THREE.MeshStandardMaterial({ color: 0xe74c3c, roughness: 0.6 }),
                line: new THREE.LineBasicMaterial({ color: 0xff8c42, depthTest: false })
            },
            render() { renderer.render(scene, camera); },
            resize() {
                const w = el.clientWidth || 1, h = el.clientHeight || 1;
                renderer.setSize(w, h, false);
                camera.aspect = w / h;
                camera.updateProjectionMatrix();
                v.render();
            }
        };
        controls.addEventListener('change', () => v.render());
        v.observer = new ResizeObserver(() => v.resize());
        v.observer.observe(el);
        return v;
    }

    window.cabinet3dInterop = {
        show: async (id, sceneData, mode, noWebGlText) => {
            const el = document.getElementById(id);
            if (!el) return;
            if (!webGlAvailable()) {
                el.textContent = noWebGlText || '';
                el.classList.add('cabinet3d-nowebgl');
                return;
            }
            let v = views3d[id];
            if (v && v.el !== el) { window.cabinet3dInterop.dispose(id); v = null; }
            let first = false;
            if (!v) {
                try {
                    const { THREE, OrbitControls } = await loadThree();
                    if (!el.isConnected) return;
                    v = views3d[id] = createView(el, THREE, OrbitControls);
                    first = true;
                } catch (e) {
                    console.warn('3-D view:', e);
                    el.textContent = noWebGlText || '';
                    el.classList.add('cabinet3d-nowebgl');
                    return;
                }
            }
            const modeChanged = v.mode !== mode;
            v.mode = mode;
            buildCabinet(v, sceneData || {}, mode);
            if (first || modeChanged) resetCamera(v);
            v.resize();
        },
        reset: (id) => {
            const v = views3d[id];
            if (v) { resetCamera(v); v.render(); }
        },
        savePng: async (id, fileName) => {
            const v = views3d[id];
            if (!v) return;
            // Drawn over the page's surface colour so the picture is not transparent.
            v.render();
            const src = v.renderer.domElement;
            const out = document.createElement('canvas');
            out.width = src.width;
            out.height = src.height;
            const ctx = out.getContext('2d');
            ctx.fillStyle = cssVar('--surface', '#161b22');
            ctx.fillRect(0, 0, out.width, out.height);
            ctx.drawImage(src, 0, 0);
            const blob = await canvasBlob(out);
            if (blob) await saveBlob(fileName || 'cabinet.png', blob);
        },
        dispose: (id) => {
            const v = views3d[id];
            if (!v) return;
            delete views3d[id];
            v.observer.disconnect();
            v.controls.dispose();
            v.root.traverse(o => { if (o.geometry) o.geometry.dispose(); });
            Object.values(v.materials).forEach(m => m.dispose());
            v.renderer.dispose();
            v.renderer.forceContextLoss();
            v.renderer.domElement.remove();
            v.dims.remove();
        }
    };

    // ---- Sessions: loading a file, resuming after a reload or a lost connection ---------------

    const SESSION_KEY = 'sbd-session';
    const SESSION_MAX_BYTES = 5 * 1024 * 1024;

    // Hands a session JSON to the server; answers the id, or throws with the HTTP status.
    async function postSession(json) {
        const res = await fetch('api/session', {
            method: 'POST', headers: { 'Content-Type': 'application/json' }, body: json
        });
        if (!res.ok) { const err = new Error('HTTP ' + res.status); err.status = res.status; throw err; }
        return (await res.text()).trim();
    }

    function loadSessionFile(button) {
        const input = document.createElement('input');
        input.type = 'file';
        input.accept = '.sbd,.json,application/json';
        input.addEventListener('change', async () => {
            const file = input.files && input.files[0];
            if (!file) return;
            const say = key => { const t = button.getAttribute(key); if (t) alert(t); };
            const question = button.getAttribute('data-confirm');
            if (question && !confirm(question)) return;
            if (file.size > SESSION_MAX_BYTES) { say('data-too-big'); return; }
            try {
                const text = await file.text();
                try { JSON.parse(text); } catch { say('data-invalid'); return; }
                const id = await postSession(text);
                location.assign('./?s=' + encodeURIComponent(id) + '&file');
            } catch (e) {
                say(e.status === 400 ? 'data-invalid' : e.status === 413 ? 'data-too-big' : 'data-failed');
            }
        });
        input.click();
    }

    let resuming = false;
    async function resumeSession() {
        if (resuming) return false;
        let snapshot = null;
        try { snapshot = sessionStorage.getItem(SESSION_KEY); } catch { snapshot = null; }
        if (!snapshot) return false;
        resuming = true;
        try {
            const id = await postSession(snapshot);
            location.replace('./?s=' + encodeURIComponent(id) + '&resumed');
            return true;
        } catch (e) {
            console.warn('resume:', e);
            resuming = false;
            return false;
        }
    }

    // A reload of the designer page brings the last snapshot back through the server; it is
    // newer than any ?s= or ?d= state in the address (edits made after a resume or a link).
    (function resumeAfterReload() {
        const nav = performance.getEntriesByType && performance.getEntriesByType('navigation')[0];
        if (!nav || nav.type !== 'reload') return;
        const base = new URL(document.baseURI).pathname;
        if (location.pathname !== base) return;
        resumeSession();
    })();

    // The circuit is gone for good (Blazor's reconnect UI reports failed or rejected): resume
    // from the snapshot, or reload when there is none.
    function watchReconnect() {
        const modal = document.getElementById('components-reconnect-modal');
        if (!modal || modal.dataset.sbdWatched) return;
        modal.dataset.sbdWatched = '1';
        modal.addEventListener('components-reconnect-state-changed', async e => {
            const state = e.detail && e.detail.state;
            if (state === 'failed' || state === 'rejected' || state === 'resume-failed') {
                if (!(await resumeSession()) && state !== 'failed') location.reload();
            }
        });
        modal.querySelectorAll('[data-reconnect-reload]').forEach(b => b.addEventListener('click', async () => {
            if (!(await resumeSession())) location.reload();
        }));
    }
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', watchReconnect);
    else watchReconnect();

    // ---- Behaviours by attribute --------------------------------------------------------------

    document.addEventListener('click', e => {
        const el = e.target.closest ? e.target.closest(
            '[data-save-chart],[data-axis-chart],[data-axis-reset-all],[data-save-svg],[data-load-session],a[href]') : null;
        if (!el) return;
        if (el.hasAttribute('data-save-chart')) saveChartPng(el.getAttribute('data-save-chart'), el.getAttribute('data-save-name'));
        else if (el.hasAttribute('data-axis-chart')) openAxisDialog(el.getAttribute('data-axis-chart'));
        else if (el.hasAttribute('data-axis-reset-all')) resetAllAxes();
        else if (el.hasAttribute('data-save-svg')) saveSvg(el);
        else if (el.hasAttribute('data-load-session')) loadSessionFile(el);
        else if (desktopToken()) {
            // Desktop window: new-tab and outside links open in the system browser.
            const url = new URL(el.getAttribute('href'), document.baseURI);
            const outside = /^https?:$/.test(url.protocol) && url.origin !== location.origin;
            if (el.target === '_blank' || outside) {
                e.preventDefault();
                fetch('desktop/open-url', { method: 'POST', headers: { 'X-Desktop-Token': desktopToken() }, body: url.href });
            }
        }
    });

    // Ctrl/Cmd+Z undoes, Ctrl/Cmd+Y or Ctrl/Cmd+Shift+Z redoes, through the top bar's buttons,
    // except while typing in a field (where the browser's own undo applies).
    document.addEventListener('keydown', e => {
        if (!(e.ctrlKey || e.metaKey) || e.altKey) return;
        const t = e.target;
        if (t && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName))) return;
        const key = e.key.toLowerCase();
        const which = key === 'z' ? (e.shiftKey ? 'data-redo' : 'data-undo') : key === 'y' ? 'data-redo' : null;
        if (!which) return;
        const button = document.querySelector('[' + which + ']');
        if (!button) return;
        e.preventDefault();
        if (!button.disabled) button.click();
    });
})();
