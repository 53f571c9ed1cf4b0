// The signal chart's drawing: opens the page's /ws/scan stream, tells it the plot's width
// and whether to send the spectrum, and draws what it sends (ScanFrameEncoder's frames):
//   text   {"type":"layout",...} and {"type":"open","labels":[...]}
//   binary 1 measurement, 2 waterfall row, 3 envelopes, 4 spectrum, 5 watch (little-endian).

const TOP = 40;       // room for the open labels and the envelopes above the bars
const BOTTOM = 32;    // two rows of axis captions under them
const LEFT = 56;      // the level captions, and the waterfall's "now" and "ago"

// .NET-style placeholders: {0}, {1:0.0}, {0:0.###}.
function fmt(text, ...args) {
    return String(text ?? "").replace(/\{(\d+)(?::([^}]*))?\}/g, (whole, index, format) => {
        const value = args[Number(index)];
        if (value === undefined) return whole;
        if (typeof value !== "number" || !format) return String(value);
        const decimals = (format.split(".")[1] ?? "");
        const fixed = decimals.replace(/[^0#]/g, "");
        let shown = value.toFixed(fixed.length);
        const optional = fixed.length - fixed.replace(/#+$/, "").length;
        if (optional > 0 && shown.includes(".")) {
            const keep = fixed.length - optional;
            shown = shown.replace(new RegExp(`(\\.\\d{${keep}}\\d*?)0+$`), "$1").replace(/\.$/, "");
        }
        return shown;
    });
}

class Chart {
    constructor(plot, waterfall, hover, settings) {
        this.plot = plot;
        this.waterfall = waterfall;
        this.hover = hover;
        this.settings = settings;
        this.layout = null;
        this.open = [];
        this.heardBar = -1;
        this.envelopes = new Map();
        this.spectra = new Map();
        this.notWatched = [];
        this.squelch = [];
        this.staying = [];
        this.levels = new Int16Array(0);
        this.flags = new Uint8Array(0);
        this.hoverBar = -1;
        this.connected = false;
        this.stopped = false;
        this.dirty = true;
        this.lastDraw = 0;
        this.lastRow = 0;
        this.widthSent = 0;

        this.onMove = event => this.moveHover(event);
        this.onLeave = () => { this.hoverBar = -1; this.hover.hidden = true; this.dirty = true; };
        plot.addEventListener("mousemove", this.onMove);
        plot.addEventListener("mouseleave", this.onLeave);
        this.resizer = new ResizeObserver(() => this.resize());
        this.resizer.observe(plot);
        this.resize();
        this.connect();
        this.frame = requestAnimationFrame(time => this.tick(time));
    }

    get options() { return this.settings.options; }

    update(settings) {
        const spectrumChanged = settings.spectrum !== this.settings.spectrum;
        this.settings = settings;
        if (spectrumChanged) this.send({ type: "spectrum", on: !!settings.spectrum });
        this.resize();
    }

    stop() {
        this.stopped = true;
        cancelAnimationFrame(this.frame);
        clearTimeout(this.retry);
        this.resizer.disconnect();
        this.plot.removeEventListener("mousemove", this.onMove);
        this.plot.removeEventListener("mouseleave", this.onLeave);
        if (this.socket) this.socket.close();
    }

    connect() {
        if (this.stopped) return;
        const scheme = location.protocol === "https:" ? "wss:" : "ws:";
        const socket = new WebSocket(`${scheme}//${location.host}/ws/scan`);
        socket.binaryType = "arraybuffer";
        socket.onopen = () => {
            this.connected = true;
            this.widthSent = 0;
            this.sendWidth();
            this.send({ type: "spectrum", on: !!this.settings.spectrum });
            this.dirty = true;
        };
        socket.onmessage = message => {
            if (typeof message.data === "string") this.readText(JSON.parse(message.data));
            else this.readBinary(new DataView(message.data));
            this.dirty = true;
        };
        socket.onclose = () => {
            this.connected = false;
            this.dirty = true;
            if (!this.stopped) this.retry = setTimeout(() => this.connect(), 2000);
        };
        this.socket = socket;
    }

    send(message) {
        if (this.socket && this.socket.readyState === WebSocket.OPEN) this.socket.send(JSON.stringify(message));
    }

    // The plot's width in device pixels: what the stream thins its bars to.
    sendWidth() {
        const pixels = Math.max(1, Math.round((this.plot.clientWidth - LEFT) * devicePixelRatio));
        if (pixels !== this.widthSent && this.connected) {
            this.widthSent = pixels;
            this.send({ type: "width", pixels });
        }
    }

    resize() {
        const ratio = devicePixelRatio || 1;
        for (const canvas of [this.plot, this.waterfall]) {
            const width = Math.max(1, Math.round(canvas.clientWidth * ratio));
            const height = Math.max(1, Math.round(canvas.clientHeight * ratio));
            if (canvas.width !== width || canvas.height !== height) {
                canvas.width = width;
                canvas.height = height;
            }
        }
        this.sendWidth();
        this.dirty = true;
    }

    readText(message) {
        if (message.type === "layout") {
            this.layout = message;
            const count = message.channels.length;
            this.levels = new Int16Array(count).fill(-1);
            this.flags = new Uint8Array(count);
            this.screenOf = new Int32Array(count).fill(-1);
            message.screens.forEach((screen, index) => {
                for (let i = screen.first; i < screen.first + screen.count && i < count; i++) this.screenOf[i] = index;
            });
            this.squelch = new Array(message.screens.length).fill(null);
            this.staying = new Array(message.screens.length).fill(false);
            this.notWatched = new Array(message.screens.length).fill(false);
            this.spectra.clear();
            this.open = [];
            this.heardBar = -1;
            this.clearWaterfall();
        } else if (message.type === "open") {
            this.open = message.labels;
            const heard = message.labels.find(label => label.heard);
            this.heardBar = heard ? heard.channel : -1;
        }
    }

    readBinary(view) {
        const type = view.getUint8(0);
        const bytes = new Uint8Array(view.buffer, view.byteOffset, view.byteLength);
        if (type === 1) {
            // u16 screen, u32 first, u16 count, f32 squelch, u8 stay, then level and flags per channel.
            const screen = view.getUint16(1, true);
            const first = view.getUint32(3, true);
            const count = view.getUint16(7, true);
            this.squelch[screen] = view.getFloat32(9, true);
            this.staying[screen] = (view.getUint8(13) & 1) !== 0;
            for (let i = 0; i < count && first + i < this.levels.length; i++) {
                this.levels[first + i] = bytes[14 + 2 * i];
                this.flags[first + i] = bytes[15 + 2 * i];
            }
        } else if (type === 2) {
            // u32 channels, u8 points per channel, then the points: one waterfall row.
            const channels = view.getUint32(1, true);
            const points = view.getUint8(5);
            this.drawRow(bytes.subarray(6, 6 + channels * points), channels, points);
        } else if (type === 3) {
            // u8 receiver, u8 count, then per envelope i64 frequency and 100 levels.
            const receiver = view.getUint8(1);
            const count = view.getUint8(2);
            const slots = [];
            for (let i = 0; i < count; i++) {
                const offset = 3 + i * 108;
                slots.push({ hz: Number(view.getBigInt64(offset, true)), levels: bytes.slice(offset + 8, offset + 108) });
            }
            this.envelopes.set(receiver, slots);
        } else if (type === 4) {
            // u16 screen, u32 first, u16 count, u8 points per channel, then the points.
            const screen = view.getUint16(1, true);
            const first = view.getUint32(3, true);
            const count = view.getUint16(7, true);
            const points = view.getUint8(9);
            this.spectra.set(screen, { first, count, points, values: bytes.slice(10, 10 + count * points) });
        } else if (type === 5) {
            // u32 screens, then one byte per screen: 1 when not watched.
            const screens = view.getUint32(1, true);
            for (let i = 0; i < screens; i++) this.notWatched[i] = bytes[5 + i] === 1;
        }
    }

    db(level) {
        return this.layout.snrMinDb + level * this.layout.snrStepDb;
    }

    // Geometry of the plot in device pixels.
    box() {
        const ratio = devicePixelRatio || 1;
        const left = LEFT * ratio, top = TOP * ratio;
        const width = Math.max(1, this.plot.width - left), height = Math.max(1, this.plot.height - top - BOTTOM * ratio);
        return { ratio, left, top, width, height };
    }

    y(db, box) {
        const { minDb, maxDb } = this.options;
        const share = Math.min(1, Math.max(0, (db - minDb) / (maxDb - minDb)));
        return box.top + box.height * (1 - share);
    }

    stateOf(bar) {
        const flags = this.flags[bar];
        for (const state of this.options.states) if ((flags & state.mask) !== 0) return state;
        if (bar === this.heardBar) return this.options.heard;
        return null;
    }

    tick(time) {
        if (this.stopped) return;
        const every = 1000 / Math.max(1, this.options.maxFramesPerSecond || 30);
        if (this.dirty && time - this.lastDraw >= every) {
            this.lastDraw = time;
            this.dirty = false;
            this.draw();
        }
        this.frame = requestAnimationFrame(next => this.tick(next));
    }

    draw() {
        const options = this.options;
        const context = this.plot.getContext("2d");
        const box = this.box();
        const ratio = box.ratio;
        context.fillStyle = options.backgroundColor;
        context.fillRect(0, 0, this.plot.width, this.plot.height);
        context.font = `${11 * ratio}px sans-serif`;
        context.textBaseline = "middle";

        // The level lines and their captions.
        context.strokeStyle = options.gridColor;
        context.fillStyle = options.textColor;
        context.lineWidth = 1;
        context.textAlign = "right";
        for (let db = Math.ceil(options.minDb / options.gridStepDb) * options.gridStepDb; db <= options.maxDb; db += options.gridStepDb) {
            const y = Math.round(this.y(db, box)) + 0.5;
            context.beginPath();
            context.moveTo(box.left, y);
            context.lineTo(box.left + box.width, y);
            context.stroke();
            context.fillText(`${db} ${options.labels.unit}`, box.left - 4 * ratio, y);
        }

        const layout = this.layout;
        if (!layout || layout.channels.length === 0) {
            if (!this.connected) this.caption(context, box, options.labels.disconnected);
            return;
        }
        const bars = layout.channels.length;
        const barWidth = box.width / bars;
        const x = bar => box.left + bar * barWidth;

        // The screen the scanner stays on, and the spans nothing scanned or nobody watches.
        layout.screens.forEach((screen, index) => {
            if (this.staying[index]) {
                context.fillStyle = options.activeScreenColor;
                context.fillRect(x(screen.first), box.top, screen.count * barWidth, box.height);
            }
        });
        const hatch = this.hatch(context, ratio);
        for (let bar = 0; bar < bars; bar++) {
            if (layout.channels[bar].scanned === false) {
                context.fillStyle = hatch;
                context.fillRect(x(bar), box.top, Math.max(1, barWidth), box.height);
            }
        }

        // The bars: each in its state's colour and cue.
        const bottom = box.top + box.height;
        for (let bar = 0; bar < bars; bar++) {
            const level = this.levels[bar];
            if (level < 0 || (this.flags[bar] & 0x40) !== 0) continue;
            const top = this.y(this.db(level), box);
            const screen = this.screenOf[bar];
            const state = this.stateOf(bar);
            const watched = !(screen >= 0 && this.notWatched[screen]);
            const color = !watched ? options.notWatchedColor : state ? state.color : options.defaultColor;
            this.bar(context, x(bar), Math.max(1, barWidth - (barWidth > 3 ? 1 : 0)), top, bottom,
                color, watched && state ? state.cue : null, ratio);
        }

        // The squelch of each screen.
        context.strokeStyle = options.squelchColor;
        context.lineWidth = ratio;
        layout.screens.forEach((screen, index) => {
            const squelch = this.squelch[index];
            if (squelch == null || screen.count === 0) return;
            const y = this.y(squelch, box);
            context.beginPath();
            context.moveTo(x(screen.first), y);
            context.lineTo(x(screen.first + screen.count), y);
            context.stroke();
        });

        // The spectrum, when asked for.
        if (this.settings.spectrum) {
            context.strokeStyle = options.spectrumColor;
            context.lineWidth = ratio;
            for (const spectrum of this.spectra.values()) {
                context.beginPath();
                const step = barWidth / spectrum.points;
                for (let i = 0; i < spectrum.values.length; i++) {
                    const px = x(spectrum.first) + (i + 0.5) * step;
                    const py = this.y(this.db(spectrum.values[i]), box);
                    if (i === 0) context.moveTo(px, py); else context.lineTo(px, py);
                }
                context.stroke();
            }
        }

        // The hovered bar, and its level across the plot.
        if (this.hoverBar >= 0 && this.hoverBar < bars) {
            context.globalAlpha = options.highlightFillOpacity;
            context.fillStyle = options.highlightColor;
            context.fillRect(x(this.hoverBar), box.top, Math.max(1, barWidth), box.height);
            context.globalAlpha = 1;
            const level = this.levels[this.hoverBar];
            if (level >= 0) {
                const y = Math.round(this.y(this.db(level), box)) + 0.5;
                context.strokeStyle = options.levelMarkColor;
                context.lineWidth = 1;
                context.beginPath();
                context.moveTo(box.left, y);
                context.lineTo(box.left + box.width, y);
                context.stroke();
            }
        }

        this.drawOpen(context, box, x, barWidth);
        this.drawAxis(context, box, x, barWidth);
        if (!this.connected) this.caption(context, box, options.labels.disconnected);
    }

    // One bar: its dash pattern along it, and its cap above it.
    bar(context, left, width, top, bottom, color, cue, ratio) {
        context.fillStyle = color;
        const dash = cue && cue.dash && cue.dash.length === 2 ? cue.dash.map(d => d * ratio) : null;
        if (dash) {
            for (let y = bottom; y > top; y -= dash[0] + dash[1]) {
                const from = Math.max(top, y - dash[0]);
                context.fillRect(left, from, width, y - from);
            }
        } else {
            context.fillRect(left, top, width, bottom - top);
        }
        if (cue && cue.cap > 0) {
            const cap = cue.cap * ratio, gap = cue.capGap * ratio;
            context.fillStyle = cue.capColor || color;
            context.fillRect(left, top - gap - cap, width, cap);
        }
    }

    hatch(context, ratio) {
        const gap = this.options.notScanned;
        const size = Math.max(2, Math.round(gap.hatchSpacing * ratio));
        const tile = document.createElement("canvas");
        tile.width = tile.height = size;
        const paint = tile.getContext("2d");
        paint.fillStyle = gap.color;
        paint.fillRect(0, 0, size, size);
        if (gap.hatchColor) {
            paint.strokeStyle = gap.hatchColor;
            paint.lineWidth = Math.max(1, ratio);
            paint.beginPath();
            paint.moveTo(0, 0);
            paint.lineTo(size, size);
            paint.stroke();
        }
        return context.createPattern(tile, "repeat");
    }

    // The "open" labels over the channels heard now, each with its audio's envelope.
    drawOpen(context, box, x, barWidth) {
        const options = this.options;
        const ratio = box.ratio;
        context.textAlign = "center";
        context.font = `${11 * ratio}px sans-serif`;
        let right = -Infinity;
        for (const label of this.open) {
            const center = x(label.channel) + barWidth / 2;
            const width = context.measureText(label.text).width + 10 * ratio;
            const left = Math.min(Math.max(center - width / 2, box.left), box.left + box.width - width);
            if (left < right) continue;
            right = left + width + 4 * ratio;
            context.fillStyle = options.openLabelBackgroundColor;
            context.fillRect(left, 2 * ratio, width, 16 * ratio);
            if (label.heard) {
                context.strokeStyle = options.heard.cue.capColor || options.heard.color;
                context.lineWidth = ratio;
                context.strokeRect(left + 0.5, 2 * ratio + 0.5, width - 1, 16 * ratio - 1);
            }
            context.fillStyle = options.openLabelColor;
            context.fillText(label.text, left + width / 2, 10 * ratio);
        }

        const channels = this.layout.channels;
        context.strokeStyle = options.envelopeColor;
        context.lineWidth = ratio;
        for (const slots of this.envelopes.values()) {
            for (const slot of slots) {
                const bar = channels.findIndex(channel => channel.from <= slot.hz && slot.hz <= channel.to);
                if (bar < 0) continue;
                const width = 50 * ratio, height = 16 * ratio;
                const left = Math.min(Math.max(x(bar) + barWidth / 2 - width / 2, box.left), box.left + box.width - width);
                const base = 20 * ratio + height;
                context.beginPath();
                slot.levels.forEach((level, i) => {
                    const px = left + (i / (slot.levels.length - 1)) * width;
                    const py = base - (level / 255) * height;
                    if (i === 0) context.moveTo(px, py); else context.lineTo(px, py);
                });
                context.stroke();
            }
        }
    }

    // The band and screen captions under the bars, each row without overlaps.
    drawAxis(context, box, x, barWidth) {
        const ratio = box.ratio;
        context.fillStyle = this.options.textColor;
        context.font = `${11 * ratio}px sans-serif`;
        const placed = [[], []];
        for (const label of this.layout.labels) {
            const row = Math.min(1, label.row);
            const width = context.measureText(label.text).width;
            const start = x(label.first), end = x(label.first + label.count);
            let left = label.align === "start" ? start : label.align === "end" ? end - width : (start + end) / 2 - width / 2;
            left = Math.min(Math.max(left, box.left), box.left + box.width - width);
            const right = left + width;
            if (placed[row].some(([from, to]) => left < to + 6 * ratio && from < right + 6 * ratio)) continue;
            placed[row].push([left, right]);
            context.textAlign = "left";
            context.fillText(label.text, left, box.top + box.height + (9 + row * 14) * ratio);
        }
    }

    caption(context, box, text) {
        context.fillStyle = this.options.hoverBackgroundColor;
        context.globalAlpha = 0.85;
        const width = context.measureText(text).width + 16 * box.ratio;
        const left = box.left + box.width / 2 - width / 2, top = box.top + box.height / 2 - 12 * box.ratio;
        context.fillRect(left, top, width, 24 * box.ratio);
        context.globalAlpha = 1;
        context.fillStyle = this.options.hoverTextColor;
        context.textAlign = "center";
        context.fillText(text, left + width / 2, top + 12 * box.ratio);
    }

    clearWaterfall() {
        const context = this.waterfall.getContext("2d");
        context.fillStyle = this.options.backgroundColor;
        context.fillRect(0, 0, this.waterfall.width, this.waterfall.height);
    }

    // A new row at the top of the waterfall, the older ones moved down by a row.
    drawRow(values, channels, points) {
        if (!this.settings.showWaterfall || this.waterfall.hidden) return;
        const canvas = this.waterfall;
        const context = canvas.getContext("2d");
        const ratio = devicePixelRatio || 1;
        const waterfall = this.options.waterfall;
        const row = Math.max(1, Math.round(waterfall.rowPixels * ratio));
        const left = LEFT * ratio, width = canvas.width - left;
        context.drawImage(canvas, 0, 0, canvas.width, canvas.height - row, 0, row, canvas.width, canvas.height - row);
        context.fillStyle = this.options.backgroundColor;
        context.fillRect(0, 0, canvas.width, row);
        const total = channels * points;
        const step = width / Math.max(1, total);
        for (let i = 0; i < total; i++) {
            context.fillStyle = waterfall.palette[values[i]] ?? waterfall.palette[0];
            context.fillRect(left + Math.floor(i * step), 0, Math.max(1, Math.ceil(step)), row);
        }
        // Now at the top, and how long ago the bottom row was.
        const seconds = (canvas.height / row) * waterfall.rowSeconds;
        context.fillStyle = this.options.backgroundColor;
        context.fillRect(0, 0, left - 2, canvas.height);
        context.fillStyle = this.options.textColor;
        context.font = `${10 * ratio}px sans-serif`;
        context.textAlign = "right";
        context.textBaseline = "top";
        context.fillText(this.options.labels.waterfallNow, left - 4 * ratio, 2 * ratio);
        context.textBaseline = "bottom";
        context.fillText(fmt(this.options.labels.waterfallAgo, seconds), left - 4 * ratio, canvas.height - 2 * ratio);
    }

    moveHover(event) {
        const layout = this.layout;
        const rect = this.plot.getBoundingClientRect();
        const bars = layout ? layout.channels.length : 0;
        const offset = event.clientX - rect.left - LEFT;
        const bar = bars > 0 && offset >= 0 ? Math.floor(offset / ((rect.width - LEFT) / bars)) : -1;
        if (bar < 0 || bar >= bars) {
            this.onLeave();
            return;
        }
        const channel = layout.channels[bar];
        const labels = this.options.labels;
        let text = channel.label ?? fmt("{0:0.000###} MHz", channel.hz / 1e6);
        const screen = this.screenOf[bar];
        if (screen >= 0 && this.notWatched[screen]) text = fmt(labels.hoverNotWatched, text);
        const lines = [text];
        if (this.levels[bar] >= 0) lines.push(fmt(labels.hoverLevel, this.db(this.levels[bar])));
        if (screen >= 0 && this.squelch[screen] != null) lines.push(fmt(labels.squelch, this.squelch[screen]));
        const state = this.stateOf(bar);
        if (state) lines.push(state.name);
        this.hover.textContent = lines.join("\n");
        this.hover.style.background = this.options.hoverBackgroundColor;
        this.hover.style.color = this.options.hoverTextColor;
        const left = event.clientX - rect.left + 12;
        this.hover.style.left = `${Math.min(left, rect.width - 220)}px`;
        this.hover.style.top = `${Math.max(0, event.clientY - rect.top + 12)}px`;
        this.hover.hidden = false;
        if (bar !== this.hoverBar) {
            this.hoverBar = bar;
            this.dirty = true;
        }
    }
}

/** Starts drawing the stream on the two canvases; the hover element shows the readout. */
export function start(plot, waterfall, hover, settings) {
    const chart = new Chart(plot, waterfall, hover, settings);
    return {
        update: next => chart.update(next),
        stop: () => chart.stop(),
    };
}
