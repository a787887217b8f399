-- Tables of QContext, under the snake_case names that UseSnakeCaseNamingConvention gives them.
CREATE TABLE eigenschappen (
    eigenschap text PRIMARY KEY,
    waarde text
);

CREATE TABLE tap_integration (
    tap_integration_id text PRIMARY KEY,
    vendor text NOT NULL,
    protocol text NOT NULL,
    state text
);

CREATE TABLE taptick_history_v2 (
    id bigserial PRIMARY KEY,
    tap_integration_id text NOT NULL,
    tap_identity text NOT NULL,
    quantity integer NOT NULL,
    recorded_ts timestamptz NOT NULL,
    original_data text
);

INSERT INTO eigenschappen (eigenschap, waarde) VALUES ('TAPINTEGRATION_VERSION', '1');
