// The local SignalR browser client: follows one hub stream over the JSON protocol on a WebSocket,
// opening it again one second after it ends.
window.dorvidexHub = {
  follow(path, method, args, onItem) {
    const socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + path);
    const send = value => socket.send(JSON.stringify(value) + '\x1e');
    let buffer = '';
    socket.onopen = () => send({ protocol: 'json', version: 1 });
    socket.onmessage = event => {
      const frames = (buffer + event.data).split('\x1e');
      buffer = frames.pop();
      for (const frame of frames) {
        const message = JSON.parse(frame);
        // The handshake answer is the only message without a type.
        if (message.type === undefined) message.error ? socket.close() : send({ type: 4, invocationId: '1', target: method, arguments: args });
        else if (message.type === 2) onItem(message.item);
        else if (message.type === 6) send({ type: 6 });
        else if (message.type === 3 || message.type === 7) socket.close();
      }
    };
    socket.onclose = () => setTimeout(() => this.follow(path, method, args, onItem), 1000);
  }
};
