// Socket.IO server for the SOLNOTECSocketIO tests (Engine.IO 4, and 3 through allowEIO3).
const { Server } = require("socket.io");
const port = Number(process.argv[2]);
const io = new Server(port, { allowEIO3: true, pingInterval: 1000, pingTimeout: 1000 });
io.on("connection", (socket) => {
  socket.emit("welcome", { token: (socket.handshake.auth || {}).token || null, bearer: socket.handshake.headers.authorization || null, eio: socket.conn.protocol, room: socket.handshake.query.room || null });
  socket.on("echo", (msg, ack) => { if (typeof ack === "function") ack({ echoed: msg }); });
});
io.of("/chat").on("connection", (socket) => socket.emit("hello", "chat"));
io.of("/locked").use((socket, next) => next(new Error("Not authorized")));
console.log("listening " + port);
