-- Local device database, named by sql.udl. Without a usable sql.udl, get_ports opens the default
-- local database simpletunnel_local on localhost.
-- A row without cpu_id is a device awaiting first-time registration: get_ports writes this
-- machine's CPU id into it.
CREATE TABLE IF NOT EXISTS devices (
    id serial PRIMARY KEY,
    cpu_id text,
    local_ip text NOT NULL DEFAULT ''
);
