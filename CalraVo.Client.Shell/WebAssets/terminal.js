// The terminal page: one xterm per session, multiplexed over the host's loopback WebSocket.
// Frames are [opcode u8][session id u32 BE][payload] (TerminalFrame.cs).
(function () {
  "use strict";

  const SubProtocol = "calravo.terminal.v1";
  const ReleaseFocusMessage = "calravo.release-focus";
  const Page = { Input: 1, Acknowledge: 2, Resize: 3, FontSizeStep: 4, ClipboardCopy: 5, ClipboardPaste: 6 };
  const Host = {
    Output: 1, SessionOpened: 2, SessionClosed: 3, SessionActivated: 4, SessionRemoved: 5,
    Paste: 6, FontSize: 7, Clipboard: 8, OutputDropped: 9
  };

  const token = document.body.dataset.token;
  const socketUrl = document.body.dataset.socket;
  const container = document.getElementById("terminals");
  const encoder = new TextEncoder();
  const decoder = new TextDecoder();
  const sessions = new Map();
  let socket = null;
  let activeId = 0;
  let fontSize = 13;

  function send(opcode, sessionId, payload) {
    if (!socket || socket.readyState !== WebSocket.OPEN) {
      return;
    }
    const body = payload || new Uint8Array(0);
    const frame = new Uint8Array(5 + body.length);
    const view = new DataView(frame.buffer);
    view.setUint8(0, opcode);
    view.setUint32(1, sessionId >>> 0, false);
    frame.set(body, 5);
    socket.send(frame);
  }

  function acknowledge(sessionId, rendered) {
    const payload = new Uint8Array(4);
    new DataView(payload.buffer).setUint32(0, rendered >>> 0, false);
    send(Page.Acknowledge, sessionId, payload);
  }

  function sendResize(session) {
    const payload = new Uint8Array(8);
    const view = new DataView(payload.buffer);
    view.setUint16(0, session.term.cols, false);
    view.setUint16(2, session.term.rows, false);
    view.setUint16(4, Math.min(session.element.clientWidth, 0xffff), false);
    view.setUint16(6, Math.min(session.element.clientHeight, 0xffff), false);
    send(Page.Resize, session.id, payload);
  }

  function fit(session) {
    if (session.element.classList.contains("active")) {
      try { session.fit.fit(); } catch (e) { /* not laid out yet */ }
    }
    sendResize(session);
  }

  function releaseFocus() {
    if (typeof invokeCSharpAction === "function") {
      invokeCSharpAction(ReleaseFocusMessage);
    }
  }

  // Keys the page keeps for itself; everything else goes to the shell.
  function handleKey(session, event) {
    if (event.type !== "keydown" || !event.ctrlKey || event.altKey || event.metaKey) {
      return true;
    }
    if (!event.shiftKey && (event.key === "=" || event.key === "+" || event.key === "-" || event.key === "0")) {
      const step = event.key === "-" ? -1 : event.key === "0" ? 0 : 1;
      send(Page.FontSizeStep, 0, new Uint8Array([step & 0xff]));
      return false;
    }
    if (event.shiftKey && event.code === "KeyC") {
      copyVisible(session);
      return false;
    }
    if (event.shiftKey && event.code === "KeyV") {
      send(Page.ClipboardPaste, session.id);
      return false;
    }
    if (event.shiftKey && event.key === "F6") {
      releaseFocus();
      return false;
    }
    return true;
  }

  // The selection, or the visible screen when nothing is selected.
  function copyVisible(session) {
    let text = session.term.getSelection();
    if (!text) {
      const buffer = session.term.buffer.active;
      const lines = [];
      for (let row = 0; row < session.term.rows; row++) {
        const line = buffer.getLine(buffer.viewportY + row);
        lines.push(line ? line.translateToString(true) : "");
      }
      text = lines.join("\n").replace(/\n+$/, "");
    }
    if (text) {
      send(Page.ClipboardCopy, session.id, encoder.encode(text));
    }
  }

  function createSession(sessionId) {
    const element = document.createElement("div");
    element.className = "session";
    container.appendChild(element);
    const term = new Terminal({
      allowProposedApi: true,
      cursorBlink: true,
      fontSize: fontSize,
      scrollback: 5000,
      theme: { background: "#101214" }
    });
    const fitAddon = new FitAddon.FitAddon();
    term.loadAddon(fitAddon);
    term.loadAddon(new Unicode11Addon.Unicode11Addon());
    term.unicode.activeVersion = "11";
    term.open(element);
    // No GPU (for example under Xvfb) leaves the DOM renderer in place.
    try {
      const webgl = new WebglAddon.WebglAddon();
      webgl.onContextLoss(function () { webgl.dispose(); });
      term.loadAddon(webgl);
    } catch (e) { /* DOM renderer */ }

    const session = { id: sessionId, term: term, fit: fitAddon, element: element, ended: false };
    term.attachCustomKeyEventHandler(function (event) { return handleKey(session, event); });
    term.onData(function (data) {
      if (!session.ended) {
        send(Page.Input, sessionId, encoder.encode(data));
      }
    });
    term.onBinary(function (data) {
      if (!session.ended) {
        const bytes = new Uint8Array(data.length);
        for (let i = 0; i < data.length; i++) {
          bytes[i] = data.charCodeAt(i) & 0xff;
        }
        send(Page.Input, sessionId, bytes);
      }
    });
    term.onResize(function () { sendResize(session); });
    sessions.set(sessionId, session);
    if (activeId === 0) {
      activate(session);
    }
    return session;
  }

  function activate(session) {
    const previous = sessions.get(activeId);
    if (previous && previous !== session) {
      previous.element.classList.remove("active");
    }
    activeId = session.id;
    session.element.classList.add("active");
    fit(session);
    session.term.focus();
  }

  function remove(sessionId) {
    const session = sessions.get(sessionId);
    if (!session) {
      return;
    }
    sessions.delete(sessionId);
    session.term.dispose();
    session.element.remove();
    if (activeId === sessionId) {
      activeId = 0;
      const next = sessions.values().next();
      if (!next.done) {
        activate(next.value);
      }
    }
  }

  function paste(session, text, submit) {
    if (session.ended || !text) {
      return;
    }
    if (submit) {
      // Each line is submitted as if typed and followed by Enter.
      const lines = text.replace(/\r\n?/g, "\n").replace(/\n$/, "");
      send(Page.Input, session.id, encoder.encode(lines.replace(/\n/g, "\r") + "\r"));
    } else {
      session.term.paste(text);
    }
  }

  function receive(event) {
    const frame = new Uint8Array(event.data);
    if (frame.length < 5) {
      return;
    }
    const view = new DataView(event.data);
    const opcode = view.getUint8(0);
    const sessionId = view.getUint32(1, false);
    const payload = frame.subarray(5);

    if (opcode === Host.FontSize) {
      if (payload.length === 1) {
        fontSize = payload[0];
        sessions.forEach(function (session) {
          session.term.options.fontSize = fontSize;
          fit(session);
        });
      }
      return;
    }

    let session = sessions.get(sessionId);
    if (opcode === Host.SessionOpened) {
      session = session || createSession(sessionId);
      // A session just opened is the chosen tab; a replay (marked payload) keeps the active one.
      if (payload.length === 0) {
        activate(session);
      } else {
        fit(session);
      }
      return;
    }
    if (!session) {
      return;
    }

    switch (opcode) {
      case Host.Output: {
        const length = payload.length;
        session.term.write(payload.slice(), function () { acknowledge(sessionId, length); });
        break;
      }
      case Host.SessionClosed:
        session.ended = true;
        session.term.write("\r\n\x1b[2m" + (decoder.decode(payload) || "The session ended.") + "\x1b[0m\r\n");
        break;
      case Host.SessionActivated:
        activate(session);
        break;
      case Host.SessionRemoved:
        remove(sessionId);
        break;
      case Host.Paste:
        if (payload.length >= 1) {
          paste(session, decoder.decode(payload.subarray(1)), payload[0] === 1);
        }
        break;
      case Host.Clipboard:
        paste(session, decoder.decode(payload), false);
        break;
      case Host.OutputDropped: {
        const dropped = payload.length === 8 ? Number(new DataView(payload.buffer, payload.byteOffset, 8).getBigUint64(0, false)) : 0;
        session.term.write("\r\n\x1b[2m[" + (dropped > 0 ? dropped + " bytes of output skipped" : "output skipped") + "]\x1b[0m\r\n");
        break;
      }
    }
  }

  function connect() {
    socket = new WebSocket(socketUrl, [SubProtocol, "token." + token]);
    socket.binaryType = "arraybuffer";
    socket.onmessage = receive;
    socket.onclose = function () {
      socket = null;
      // The host replays its live sessions to the next socket.
      setTimeout(connect, 1000);
    };
  }

  window.addEventListener("resize", function () {
    const session = sessions.get(activeId);
    if (session) {
      fit(session);
    }
  });

  connect();
})();
