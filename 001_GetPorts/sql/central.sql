-- Central configuration database: tunnel servers, the devices on them and their proxies.
-- A device on a legacy server must be migrated before get_ports writes its config.
CREATE TABLE IF NOT EXISTS servers (
    id serial PRIMARY KEY,
    address text NOT NULL,
    port integer NOT NULL,
    token text NOT NULL,
    tls_enable boolean NOT NULL DEFAULT false,
    tls_skip_verify boolean NOT NULL DEFAULT false,
    legacy boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS devices (
    cpu_id text PRIMARY KEY,
    local_ip text NOT NULL DEFAULT '',
    company_name text,
    server_id integer NOT NULL REFERENCES servers(id)
);

CREATE TABLE IF NOT EXISTS proxies (
    cpu_id text NOT NULL REFERENCES devices(cpu_id),
    name text PRIMARY KEY,
    local_ip text NOT NULL DEFAULT '127.0.0.1',
    local_port integer NOT NULL,
    remote_port integer NOT NULL
);

-- Registration gives a new device one proxy per template, named <template>-<cpu id>, on the next
-- free remote ports of its server.
CREATE TABLE IF NOT EXISTS proxy_templates (
    name text PRIMARY KEY,
    local_ip text NOT NULL DEFAULT '127.0.0.1',
    local_port integer NOT NULL
);
