// Stand-in for the FMQ broker that 008_FMQSvc launches. It implements the wire
// protocol defined by the C# client 003_Dalravik/src/MQ/MQClient.cs.
//
// Frame (both directions): int32 BE length N, then 1 byte type, then N-1 body bytes.
// Strings: uint16 BE byte count + UTF-8. Byte arrays: int32 BE count + bytes.
package kr.dalravik.fmqserver;

import java.io.BufferedInputStream;
import java.io.BufferedOutputStream;
import java.io.ByteArrayInputStream;
import java.io.ByteArrayOutputStream;
import java.io.DataInputStream;
import java.io.DataOutputStream;
import java.io.IOException;
import java.io.OutputStream;
import java.net.ServerSocket;
import java.net.Socket;
import java.nio.charset.StandardCharsets;
import java.util.ArrayDeque;
import java.util.ArrayList;
import java.util.HashMap;
import java.util.IdentityHashMap;
import java.util.List;
import java.util.Map;

public final class MQServer {
    static final byte HELLO = 0x01, MSG = 0x02, ACTIVE = 0x03, PING = 0x04, PONG = 0x05;
    static final int MODE_DEFAULT = 0x00, MODE_QUEUE = 0x10, MODE_BALANCE = 0x20, MODE_MONITOR = 0x30;
    static final int MAX_QUEUED = 10000;
    static final int MAX_FRAME = 64 * 1024 * 1024;

    /** Clients and state registered under one name. Guarded by the MQServer lock. */
    static final class NameEntry {
        final List<Connection> clients = new ArrayList<>();   // non-monitor, registration order
        final List<Connection> monitors = new ArrayList<>();
        final ArrayDeque<byte[]> queue = new ArrayDeque<>();   // encoded MSG bodies
        int lastMode = MODE_DEFAULT;                           // mode of last non-monitor registration
        int nextBalance = 0;

        int mode() {
            return clients.isEmpty() ? lastMode : clients.get(0).mode;
        }

        Map<Connection, Boolean> roles() {
            Map<Connection, Boolean> roles = new IdentityHashMap<>();
            boolean balance = mode() == MODE_BALANCE;
            for (int i = 0; i < clients.size(); i++) {
                roles.put(clients.get(i), balance || i == 0);
            }
            return roles;
        }
    }

    private final Map<String, NameEntry> names = new HashMap<>();

    public static void main(String[] args) throws IOException {
        int port = Integer.getInteger("fmqserver.port", 7542);
        String forward = System.getProperty("fmqserver.forward");
        MQServer server = new MQServer();
        try (ServerSocket listener = new ServerSocket(port)) {
            System.out.println("FMQ server listening on port " + port);
            if (forward != null) {
                System.out.println("fmqserver.forward = " + forward + " (ignored)");
            }
            while (true) {
                Socket socket = listener.accept();
                Connection conn = new Connection(server, socket);
                Thread thread = new Thread(conn::run, "fmq-" + socket.getRemoteSocketAddress());
                thread.setDaemon(true);
                thread.start();
            }
        }
    }

    synchronized void register(Connection conn) {
        System.out.println("register name=" + conn.name + " mode=" + modeName(conn.mode)
                + " heartbeat=" + conn.heartbeatSeconds + " from " + conn.socket.getRemoteSocketAddress());
        NameEntry entry = names.computeIfAbsent(conn.name, k -> new NameEntry());
        if (conn.mode == MODE_MONITOR) {
            entry.monitors.add(conn);
            conn.sendActive(false);
            return;
        }
        Map<Connection, Boolean> before = entry.roles();
        entry.clients.add(conn);
        entry.lastMode = conn.mode;
        Map<Connection, Boolean> after = entry.roles();
        conn.sendActive(after.get(conn));
        notifyChanged(before, after, conn);

        // Deliver messages kept while nobody was there, in order, to the first client.
        Connection first = entry.clients.get(0);
        while (!entry.queue.isEmpty()) {
            first.send(MSG, entry.queue.poll());
        }
    }

    synchronized void unregister(Connection conn) {
        System.out.println("disconnect name=" + (conn.name == null ? "-" : conn.name)
                + " from " + conn.socket.getRemoteSocketAddress());
        if (conn.name == null) {
            return;
        }
        NameEntry entry = names.get(conn.name);
        if (entry == null) {
            return;
        }
        if (conn.mode == MODE_MONITOR) {
            entry.monitors.remove(conn);
        } else {
            Map<Connection, Boolean> before = entry.roles();
            entry.clients.remove(conn);
            notifyChanged(before, entry.roles(), null);
        }
        if (entry.clients.isEmpty() && entry.monitors.isEmpty() && entry.queue.isEmpty()
                && entry.lastMode != MODE_QUEUE) {
            names.remove(conn.name);
        }
    }

    private static void notifyChanged(Map<Connection, Boolean> before, Map<Connection, Boolean> after,
                                      Connection skip) {
        for (Map.Entry<Connection, Boolean> e : after.entrySet()) {
            Connection c = e.getKey();
            if (c != skip && !e.getValue().equals(before.get(c))) {
                c.sendActive(e.getValue());
            }
        }
    }

    /** Routes an already re-encoded MSG body to the name {@code to}. */
    synchronized void route(String to, byte[] body) {
        NameEntry entry = names.get(to);
        if (entry == null) {
            return; // no clients and no remembered Queue mode: dropped
        }
        for (Connection monitor : entry.monitors) {
            monitor.send(MSG, body);
        }
        int mode = entry.mode();
        if (entry.clients.isEmpty()) {
            if (mode == MODE_QUEUE) {
                entry.queue.add(body);
                while (entry.queue.size() > MAX_QUEUED) {
                    entry.queue.poll();
                }
            }
            return;
        }
        if (mode == MODE_BALANCE) {
            Connection target = entry.clients.get(entry.nextBalance % entry.clients.size());
            entry.nextBalance = (entry.nextBalance + 1) % entry.clients.size();
            target.send(MSG, body);
        } else {
            entry.clients.get(0).send(MSG, body);
        }
    }

    static int normalizeMode(int mode) {
        return (mode == MODE_QUEUE || mode == MODE_BALANCE || mode == MODE_MONITOR) ? mode : MODE_DEFAULT;
    }

    static String modeName(int mode) {
        switch (mode) {
            case MODE_QUEUE: return "Queue";
            case MODE_BALANCE: return "Balance";
            case MODE_MONITOR: return "Monitor";
            default: return "Default";
        }
    }

    static String readString(DataInputStream in) throws IOException {
        byte[] bytes = new byte[in.readUnsignedShort()];
        in.readFully(bytes);
        return new String(bytes, StandardCharsets.UTF_8);
    }

    static void writeString(DataOutputStream out, String s) throws IOException {
        byte[] bytes = s.getBytes(StandardCharsets.UTF_8);
        if (bytes.length > 0xFFFF) {
            throw new IOException("string too long");
        }
        out.writeShort(bytes.length);
        out.write(bytes);
    }

    /** One client connection; reading happens on its own thread, writes are serialized. */
    static final class Connection {
        final MQServer server;
        final Socket socket;
        private OutputStream out;
        String name;              // null until HELLO
        int mode;
        int heartbeatSeconds;

        Connection(MQServer server, Socket socket) {
            this.server = server;
            this.socket = socket;
        }

        void run() {
            try {
                socket.setTcpNoDelay(true);
                DataInputStream in = new DataInputStream(new BufferedInputStream(socket.getInputStream()));
                synchronized (this) {
                    out = new BufferedOutputStream(socket.getOutputStream());
                }
                while (true) {
                    int length = in.readInt();
                    if (length < 1 || length > MAX_FRAME) {
                        throw new IOException("bad frame length " + length);
                    }
                    byte type = in.readByte();
                    byte[] body = new byte[length - 1];
                    in.readFully(body);
                    handle(type, new DataInputStream(new ByteArrayInputStream(body)));
                }
            } catch (IOException e) {
                // EOF, read timeout (heartbeat), protocol error or socket closed: drop the connection.
            } finally {
                close();
                server.unregister(this);
            }
        }

        private void handle(byte type, DataInputStream body) throws IOException {
            if (name == null && type != HELLO) {
                throw new IOException("frame before HELLO");
            }
            switch (type) {
                case HELLO: {
                    if (name != null) {
                        throw new IOException("second HELLO");
                    }
                    String helloName = readString(body);
                    mode = normalizeMode(body.readUnsignedByte());
                    heartbeatSeconds = body.readInt();
                    if (heartbeatSeconds > 0) {
                        socket.setSoTimeout(heartbeatSeconds * 3 * 1000);
                    }
                    name = helloName;
                    server.register(this);
                    break;
                }
                case MSG: {
                    readString(body);                // from: replaced by our registered name
                    String to = readString(body);
                    String corrId = readString(body);
                    byte flags = body.readByte();
                    byte[] payload = new byte[body.readInt()];
                    body.readFully(payload);
                    ByteArrayOutputStream buffer = new ByteArrayOutputStream(payload.length + 64);
                    DataOutputStream encoded = new DataOutputStream(buffer);
                    writeString(encoded, name);
                    writeString(encoded, to);
                    writeString(encoded, corrId);
                    encoded.writeByte(flags);
                    encoded.writeInt(payload.length);
                    encoded.write(payload);
                    server.route(to, buffer.toByteArray());
                    break;
                }
                case PING:
                    send(PONG, new byte[0]);
                    break;
                default:
                    // Unknown frame types are ignored.
                    break;
            }
        }

        void sendActive(boolean active) {
            send(ACTIVE, new byte[] { (byte) (active ? 1 : 0) });
        }

        /** Writes one frame; a failed write closes the connection (its reader then unregisters it). */
        synchronized void send(byte type, byte[] body) {
            try {
                byte[] frame = new byte[5 + body.length];
                int n = body.length + 1;
                frame[0] = (byte) (n >>> 24);
                frame[1] = (byte) (n >>> 16);
                frame[2] = (byte) (n >>> 8);
                frame[3] = (byte) n;
                frame[4] = type;
                System.arraycopy(body, 0, frame, 5, body.length);
                out.write(frame);
                out.flush();
            } catch (IOException | RuntimeException e) {
                close();
            }
        }

        void close() {
            try {
                socket.close();
            } catch (IOException ignored) {
                // already closed
            }
        }
    }
}
