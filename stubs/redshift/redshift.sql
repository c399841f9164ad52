-- Stands in for Amazon Redshift's catalog views, SHOW statements and COPY from S3, computed from PostgreSQL's catalog.
-- Loaded by stubs/start as the superuser; the driver stand-in turns SHOW and COPY into calls of the functions below.
SET allow_system_table_mods = on;
SET client_min_messages = warning;
CREATE EXTENSION IF NOT EXISTS dblink SCHEMA pg_catalog;

-- Columns of every relation kind; PostgreSQL keeps neither distribution nor column encodings, so a
-- clustered index stands for the sort key and the TOAST compression for the encoding.
CREATE OR REPLACE VIEW pg_catalog.redshift_columns AS
SELECT current_database()::varchar AS database_name, n.nspname::varchar AS schema_name, c.relname::varchar AS table_name,
    a.attname::varchar AS column_name, a.attnum::int AS ordinal_position, pg_get_expr(d.adbin, d.adrelid)::varchar AS column_default,
    CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END::varchar AS is_nullable, format_type(a.atttypid, NULL)::varchar AS data_type,
    information_schema._pg_char_max_length(information_schema._pg_truetypid(a, t), information_schema._pg_truetypmod(a, t)) AS character_maximum_length,
    information_schema._pg_numeric_precision(information_schema._pg_truetypid(a, t), information_schema._pg_truetypmod(a, t)) AS numeric_precision,
    information_schema._pg_numeric_scale(information_schema._pg_truetypid(a, t), information_schema._pg_truetypmod(a, t)) AS numeric_scale,
    col_description(c.oid, a.attnum)::varchar AS remarks,
    CASE WHEN k.pos > 0 THEN 'COMPOUND' END::varchar AS sort_key_type, coalesce(k.pos, 0)::int AS sort_key, false AS dist_key,
    CASE WHEN a.attstorage = 'p' THEN 'raw' WHEN a.attcompression = 'l' THEN 'lz4' WHEN a.attcompression = 'p' THEN 'pglz'
        ELSE current_setting('default_toast_compression') END::varchar AS encoding,
    (SELECT co.collname FROM pg_collation co WHERE co.oid = a.attcollation AND a.attcollation <> 0)::varchar AS collation,
    c.oid AS table_id, a.atttypid AS type_id, t.typcategory AS type_category, format_type(a.atttypid, a.atttypmod)::varchar AS full_type
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
JOIN pg_type t ON t.oid = a.atttypid
LEFT JOIN pg_attrdef d ON d.adrelid = c.oid AND d.adnum = a.attnum
LEFT JOIN LATERAL (SELECT array_position(i.indkey::int2[], a.attnum) AS pos FROM pg_index i WHERE i.indrelid = c.oid AND i.indisclustered) k ON true
WHERE c.relkind IN ('r', 'p', 'v', 'm', 'f') AND n.nspname !~ '^pg_(toast|temp_|toast_temp_)';

CREATE OR REPLACE VIEW pg_catalog.svv_all_columns AS
SELECT database_name, schema_name, table_name, column_name, ordinal_position, column_default, is_nullable, data_type,
    character_maximum_length, numeric_precision, numeric_scale, remarks FROM pg_catalog.redshift_columns;

CREATE OR REPLACE VIEW pg_catalog.svv_all_schemas AS
SELECT current_database()::varchar AS database_name, n.nspname::varchar AS schema_name, n.nspowner::int AS schema_owner,
    'local'::varchar AS schema_type, n.nspacl::varchar AS schema_acl
FROM pg_namespace n WHERE n.nspname !~ '^pg_(toast|temp_|toast_temp_)';

-- A materialized view is listed as a VIEW here, as Redshift does; foreign tables are PostgreSQL's external tables.
CREATE OR REPLACE VIEW pg_catalog.redshift_tables AS
SELECT current_database()::varchar AS database_name, n.nspname::varchar AS schema_name, c.relname::varchar AS table_name,
    CASE WHEN c.relkind IN ('v', 'm') THEN 'VIEW' WHEN c.relkind = 'f' THEN 'EXTERNAL TABLE' ELSE 'TABLE' END::varchar AS table_type,
    c.relacl::varchar AS table_acl, obj_description(c.oid, 'pg_class')::varchar AS remarks, pg_get_userbyid(c.relowner)::varchar AS owner,
    CASE WHEN current_setting('track_commit_timestamp')::bool THEN pg_xact_commit_timestamp(c.xmin) END AS last_altered_time, NULL::timestamptz AS last_modified_time,
    CASE WHEN c.relkind IN ('r', 'p') THEN 'EVEN' END::varchar AS dist_style,
    CASE c.relkind WHEN 'm' THEN 'MATERIALIZED VIEW' WHEN 'v' THEN 'REGULAR VIEW' WHEN 'f' THEN 'EXTERNAL TABLE'
        WHEN 'p' THEN 'PARTITIONED TABLE' ELSE 'REGULAR TABLE' END::varchar AS table_subtype
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'v', 'm', 'f') AND n.nspname !~ '^pg_(toast|temp_|toast_temp_)';

CREATE OR REPLACE VIEW pg_catalog.svv_all_tables AS
SELECT database_name, schema_name, table_name, table_type, table_acl, remarks FROM pg_catalog.redshift_tables;

CREATE OR REPLACE VIEW pg_catalog.svv_mv_info AS
SELECT current_database()::varchar AS database_name, schemaname::varchar AS schema_name, matviewowner::varchar AS user_name,
    matviewname::varchar AS name, CASE WHEN ispopulated THEN 'f' ELSE 't' END::char AS is_stale
FROM pg_matviews;

CREATE OR REPLACE VIEW pg_catalog.svv_table_info AS
SELECT current_database()::varchar AS database, n.nspname::varchar AS schema, c.oid::int AS table_id, c.relname::varchar AS table,
    'EVEN'::varchar AS diststyle, (SELECT k.column_name FROM pg_catalog.redshift_columns k WHERE k.table_id = c.oid AND k.sort_key = 1) AS sortkey1,
    (SELECT count(*) FROM pg_catalog.redshift_columns k WHERE k.table_id = c.oid AND k.sort_key > 0)::int AS sortkey_num,
    ceil(pg_total_relation_size(c.oid) / 1048576.0)::bigint AS size, greatest(c.reltuples, 0)::numeric(38, 0) AS tbl_rows,
    NULL::numeric(5, 2) AS unsorted,
    least(100, round(100.0 * s.n_mod_since_analyze / greatest(c.reltuples::numeric, s.n_live_tup, 1), 2))::numeric(5, 2) AS stats_off
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace LEFT JOIN pg_stat_all_tables s ON s.relid = c.oid
WHERE c.relkind IN ('r', 'p') AND n.nspname !~ '^pg_(toast|temp_|toast_temp_)' AND n.nspname NOT IN ('pg_catalog', 'information_schema');

-- Load errors are written from a separate session (dblink), so they outlive the rolled-back COPY as Redshift's do.
CREATE TABLE IF NOT EXISTS pg_catalog.redshift_load_errors (user_id oid, query_id bigint, session_id int, start_time timestamptz,
    file_name text, line_number bigint, column_name text, column_type text, error_code text, error_message text);
CREATE OR REPLACE VIEW pg_catalog.sys_load_error_detail AS
SELECT query_id, session_id, start_time, file_name::varchar, line_number, column_name::varchar, column_type::varchar,
    error_code::varchar, error_message::varchar
FROM pg_catalog.redshift_load_errors e
WHERE e.user_id = (SELECT oid FROM pg_roles WHERE rolname = current_user) OR (SELECT rolsuper FROM pg_roles WHERE rolname = current_user);

GRANT SELECT ON pg_catalog.redshift_columns, pg_catalog.svv_all_columns, pg_catalog.svv_all_schemas, pg_catalog.redshift_tables,
    pg_catalog.svv_all_tables, pg_catalog.svv_mv_info, pg_catalog.svv_table_info, pg_catalog.sys_load_error_detail TO PUBLIC;

-- PostgreSQL has no late-binding views; a user's view whose rule depends on no other relation is the nearest match
-- (references to system catalogs are never recorded).
CREATE OR REPLACE FUNCTION pg_catalog.pg_get_late_binding_view_cols() RETURNS SETOF record LANGUAGE sql STABLE AS $$
SELECT n.nspname, c.relname, a.attname, format_type(a.atttypid, a.atttypmod)::varchar, a.attnum::int
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
WHERE c.relkind = 'v' AND n.nspname NOT IN ('pg_catalog', 'information_schema') AND NOT EXISTS (SELECT FROM pg_rewrite r JOIN pg_depend d ON d.classid = 'pg_rewrite'::regclass AND d.objid = r.oid
    WHERE r.ev_class = c.oid AND d.refclassid = 'pg_class'::regclass AND d.refobjid <> c.oid)
$$;

CREATE OR REPLACE FUNCTION pg_catalog.pg_last_copy_count() RETURNS bigint LANGUAGE sql STABLE
AS $$ SELECT coalesce(nullif(current_setting('redshift.last_copy_count', true), ''), '0')::bigint $$;

-- Statement parsing: the (up to three-part) name after the command words, and Redshift's string literals.
CREATE OR REPLACE FUNCTION pg_catalog.redshift_names(statement text, command text) RETURNS text[] LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE m text[] := regexp_match(statement, '^\s*' || command || '\s+((?:"(?:[^"]|"")*"|[^\s".;()]+)(?:\.(?:"(?:[^"]|"")*"|[^\s".;()]+)){0,2})', 'i');
BEGIN
    IF m IS NULL THEN RAISE EXCEPTION 'syntax error in "%"', left(statement, 80) USING ERRCODE = '42601'; END IF;
    RETURN parse_ident(m[1]);
END $$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_relation(statement text, command text) RETURNS regclass LANGUAGE sql STABLE AS $$
SELECT string_agg(quote_ident(x), '.' ORDER BY i)::regclass
FROM unnest(pg_catalog.redshift_names(statement, command)) WITH ORDINALITY u(x, i)
WHERE i >= cardinality(pg_catalog.redshift_names(statement, command)) - 1
$$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_literal(token text) RETURNS text LANGUAGE sql IMMUTABLE
AS $$ SELECT regexp_replace(replace(substr(token, 2, length(token) - 2), '''''', ''''), '\\(.)', '\1', 'g') $$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_columns(statement text) RETURNS TABLE (database_name varchar, schema_name varchar,
    table_name varchar, column_name varchar, ordinal_position int, column_default varchar, is_nullable varchar, data_type varchar,
    character_maximum_length int, numeric_precision int, numeric_scale int, remarks varchar, sort_key_type varchar, sort_key int,
    dist_key boolean, encoding varchar, collation varchar) LANGUAGE sql STABLE AS $$
SELECT k.database_name, k.schema_name, k.table_name, k.column_name, k.ordinal_position, k.column_default, k.is_nullable, k.data_type,
    k.character_maximum_length, k.numeric_precision, k.numeric_scale, k.remarks, k.sort_key_type, k.sort_key, k.dist_key, k.encoding, k.collation
FROM pg_catalog.redshift_columns k WHERE k.table_id = pg_catalog.redshift_relation(statement, 'SHOW\s+COLUMNS\s+FROM\s+TABLE')
ORDER BY k.ordinal_position
$$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_tables(statement text) RETURNS TABLE (database_name varchar, schema_name varchar,
    table_name varchar, table_type varchar, table_acl varchar, remarks varchar, owner varchar, last_altered_time timestamptz,
    last_modified_time timestamptz, dist_style varchar, table_subtype varchar) LANGUAGE sql STABLE AS $$
SELECT t.database_name, t.schema_name, t.table_name, t.table_type, t.table_acl, t.remarks, t.owner, t.last_altered_time,
    t.last_modified_time, t.dist_style, t.table_subtype
FROM pg_catalog.redshift_tables t, pg_catalog.redshift_names(statement, 'SHOW\s+TABLES\s+FROM\s+SCHEMA') s,
    pg_catalog.redshift_literal((regexp_match(statement, '\sLIKE\s+(''(?:[^''\\]|''''|\\.)*'')', 'i'))[1]) p
WHERE t.schema_name = s[cardinality(s)] AND (p IS NULL OR t.table_name LIKE p)
ORDER BY t.table_name
$$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_constraints_primary_keys(statement text) RETURNS TABLE (database_name varchar,
    schema_name varchar, table_name varchar, pk_name varchar, column_name varchar, key_seq int) LANGUAGE sql STABLE AS $$
SELECT current_database(), n.nspname, c.relname, o.conname, a.attname, k.i::int
FROM pg_constraint o JOIN pg_class c ON c.oid = o.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace
CROSS JOIN LATERAL unnest(o.conkey) WITH ORDINALITY k(attnum, i) JOIN pg_attribute a ON a.attrelid = o.conrelid AND a.attnum = k.attnum
WHERE o.contype = 'p' AND o.conrelid = pg_catalog.redshift_relation(statement, 'SHOW\s+CONSTRAINTS\s+PRIMARY\s+KEYS\s+FROM\s+TABLE')
ORDER BY k.i
$$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_constraints_foreign_keys(statement text) RETURNS TABLE (pk_database_name varchar,
    pk_schema_name varchar, pk_table_name varchar, pk_column_name varchar, fk_database_name varchar, fk_schema_name varchar,
    fk_table_name varchar, fk_column_name varchar, key_seq int, fk_name varchar, pk_name varchar, update_rule int, delete_rule int,
    deferrability int) LANGUAGE sql STABLE AS $$
-- Rules and deferrability are numbered as ODBC's SQLForeignKeys numbers them.
SELECT current_database(), pn.nspname, pc.relname, pa.attname, current_database(), fn.nspname, fc.relname, fa.attname, k.i::int, o.conname,
    (SELECT x.conname FROM pg_constraint x WHERE x.conindid = o.conindid AND x.contype IN ('p', 'u') LIMIT 1),
    strpos('casrd', o.confupdtype)::int % 5, strpos('casrd', o.confdeltype)::int % 5,
    CASE WHEN NOT o.condeferrable THEN 7 WHEN o.condeferred THEN 5 ELSE 6 END
FROM pg_constraint o JOIN pg_class fc ON fc.oid = o.conrelid JOIN pg_namespace fn ON fn.oid = fc.relnamespace
JOIN pg_class pc ON pc.oid = o.confrelid JOIN pg_namespace pn ON pn.oid = pc.relnamespace
CROSS JOIN LATERAL unnest(o.conkey, o.confkey) WITH ORDINALITY k(fk, pk, i)
    JOIN pg_attribute fa ON fa.attrelid = o.conrelid AND fa.attnum = k.fk JOIN pg_attribute pa ON pa.attrelid = o.confrelid AND pa.attnum = k.pk
WHERE o.contype = 'f' AND o.conrelid = pg_catalog.redshift_relation(statement, 'SHOW\s+CONSTRAINTS\s+FOREIGN\s+KEYS\s+FROM\s+TABLE')
ORDER BY o.conname, k.i
$$;

-- Only privileges granted explicitly are shown: the owner's own entries in the ACL are left out.
CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_grants(statement text) RETURNS TABLE (database_name varchar, schema_name varchar,
    object_name varchar, object_type varchar, privilege_type varchar, identity_id int, identity_name varchar, identity_type varchar,
    admin_option boolean, grantor_name varchar) LANGUAGE sql STABLE AS $$
SELECT current_database(), n.nspname, c.relname, 'TABLE', g.privilege_type, g.grantee::int,
    CASE WHEN g.grantee = 0 THEN 'public' ELSE pg_get_userbyid(g.grantee) END,
    CASE WHEN g.grantee = 0 THEN 'public' WHEN r.rolcanlogin THEN 'user' ELSE 'role' END, g.is_grantable, pg_get_userbyid(g.grantor)
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace CROSS JOIN LATERAL aclexplode(c.relacl) g LEFT JOIN pg_roles r ON r.oid = g.grantee
WHERE c.oid = pg_catalog.redshift_relation(statement, 'SHOW\s+GRANTS\s+ON\s+TABLE') AND g.grantee <> c.relowner
ORDER BY 7, 5
$$;

-- The DDL keeps the constraints inside the column list, PRIMARY KEY first, as Redshift prints it.
CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_table(statement text) RETURNS TABLE (ddl text) LANGUAGE plpgsql STABLE AS $$
DECLARE target regclass := pg_catalog.redshift_relation(statement, 'SHOW\s+TABLE');
BEGIN
    IF (SELECT relkind FROM pg_class WHERE oid = target) NOT IN ('r', 'p') THEN
        RAISE EXCEPTION '"%" is not a table', target USING ERRCODE = '42809';
    END IF;
    RETURN QUERY SELECT 'CREATE TABLE ' || quote_ident(k.schema_name) || '.' || quote_ident(k.table_name) || E' (\n    '
        || string_agg(x.line, E',\n    ' ORDER BY x.o1, x.o2, x.line) || E'\n);'
    FROM (SELECT 0 AS o1, k.ordinal_position AS o2, quote_ident(k.column_name) || ' ' || k.full_type
            || coalesce(' DEFAULT ' || k.column_default, '') || CASE WHEN k.is_nullable = 'NO' THEN ' NOT NULL' ELSE '' END AS line
          FROM pg_catalog.redshift_columns k WHERE k.table_id = target
          UNION ALL
          SELECT 1, CASE o.contype WHEN 'p' THEN 0 ELSE 1 END, pg_get_constraintdef(o.oid)
          FROM pg_constraint o WHERE o.conrelid = target AND o.contype IN ('p', 'u', 'f', 'c')) x,
        (SELECT DISTINCT schema_name, table_name FROM pg_catalog.redshift_columns WHERE table_id = target) k
    GROUP BY k.schema_name, k.table_name;
END $$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_show_view(statement text) RETURNS TABLE (ddl text) LANGUAGE plpgsql STABLE AS $$
DECLARE target regclass := pg_catalog.redshift_relation(statement, 'SHOW\s+VIEW');
BEGIN
    RETURN QUERY SELECT 'CREATE ' || CASE c.relkind WHEN 'm' THEN 'MATERIALIZED ' ELSE '' END || 'VIEW ' || quote_ident(n.nspname)
        || '.' || quote_ident(c.relname) || E' AS\n' || pg_get_viewdef(c.oid, true)
    FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = target AND c.relkind IN ('v', 'm');
    IF NOT FOUND THEN RAISE EXCEPTION '"%" is not a view', target USING ERRCODE = '42809'; END IF;
END $$;

-- Reads one S3 object from the stand-in endpoint into a temporary table of this session, signed with
-- the given keys. Runs as the superuser only for COPY FROM PROGRAM; the caller's table is written by redshift_copy.
CREATE OR REPLACE FUNCTION pg_catalog.redshift_s3_read(target regclass, uri text, access_key text, secret_key text,
    session_token text, region text, raw boolean) RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS $$
DECLARE
    part text[] := regexp_match(uri, '^s3://([^/]+)/(.+)$');
    url text;
    command text;
    columns text;
BEGIN
    IF part IS NULL THEN RAISE EXCEPTION 'Invalid S3 URI: %', uri USING ERRCODE = '22023'; END IF;
    IF (SELECT relnamespace FROM pg_class WHERE oid = target) IS DISTINCT FROM pg_my_temp_schema() THEN
        RAISE EXCEPTION 'permission denied' USING ERRCODE = '42501';
    END IF;
    url := rtrim(current_setting('redshift.s3_endpoint'), '/') || '/' || part[1] || '/'
        || (SELECT string_agg(CASE WHEN ch ~ '^[A-Za-z0-9._~/-]$' THEN ch ELSE upper(regexp_replace(encode(convert_to(ch, 'UTF8'), 'hex'), '(..)', '%\1', 'g')) END, '' ORDER BY i)
            FROM regexp_split_to_table(part[2], '') WITH ORDINALITY s(ch, i));
    command := 'curl -sS --fail --proto =http,https --aws-sigv4 ' || redshift_shell('aws:amz:' || region || ':s3')
        || ' --user ' || redshift_shell(access_key || ':' || secret_key)
        || coalesce(' -H ' || redshift_shell('x-amz-security-token: ' || nullif(session_token, '')), '') || ' ' || redshift_shell(url);
    SELECT string_agg(quote_ident(attname), ', ' ORDER BY attnum) INTO columns FROM pg_attribute
    WHERE attrelid = target AND attnum > 0 AND NOT attisdropped AND attname <> 'rs_line';
    EXECUTE format('COPY %s (%s) FROM PROGRAM %L WITH (FORMAT csv%s)', target, columns, command,
        CASE WHEN raw THEN ', DELIMITER E''\x01'', QUOTE E''\x02''' ELSE '' END);
EXCEPTION WHEN external_routine_exception THEN
    -- The curl command line carries the keys, so its text is not passed on.
    RAISE EXCEPTION 'S3ServiceException: the object % could not be read (missing or access denied)', uri USING ERRCODE = '58030';
END $$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_shell(value text) RETURNS text LANGUAGE sql IMMUTABLE
AS $$ SELECT '''' || replace(value, '''', '''"''"''') || '''' $$;

CREATE OR REPLACE FUNCTION pg_catalog.redshift_log_load_error(query_id bigint, file_name text, line_number bigint, column_name text,
    column_type text, error_code text, error_message text) RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS $$
BEGIN
    PERFORM dblink_exec(format('dbname=%s port=%s', quote_ident(current_database()), current_setting('port')),
        format('INSERT INTO pg_catalog.redshift_load_errors VALUES (%s, %s, %s, %L, %L, %s, %L, %L, %L, %L)',
            (SELECT oid FROM pg_roles WHERE rolname = session_user), query_id, pg_backend_pid(), statement_timestamp(), file_name,
            coalesce(line_number::text, 'NULL'), column_name, column_type, error_code, error_message));
END $$;

-- COPY table [(columns)] FROM 's3://…/manifest' {ACCESS_KEY_ID … SECRET_ACCESS_KEY … [SESSION_TOKEN …] | IAM_ROLE …}
-- REGION … MANIFEST FORMAT [AS] CSV [NOLOAD]. Each file is read into a text table first, so that Redshift's CSV rules apply:
-- \N and an unquoted empty field are NULL, a quoted empty field is '' for text and NULL for other types.
CREATE OR REPLACE FUNCTION pg_catalog.redshift_copy(statement text) RETURNS bigint LANGUAGE plpgsql SET client_min_messages = warning AS $$
DECLARE
    m text[] := regexp_match(statement, '^\s*COPY\s+((?:"(?:[^"]|"")*"|[^\s".;()]+)(?:\.(?:"(?:[^"]|"")*"|[^\s".;()]+)){0,2})\s*(?:\(((?:"(?:[^"]|"")*"|[^")])*)\))?\s+FROM\s+(''(?:[^'']|'''')*'')(.*)$', 'i');
    target regclass;
    names text[];
    exprs text[];
    tokens text[];
    opt jsonb := '{}';
    i int := 1;
    k text;
    ins text;
    entry jsonb;
    manifest jsonb;
    file text;
    loaded bigint := 0;
    n bigint;
    bad bigint;
    msg text;
    ctx text;
    state text;
    col int;
BEGIN
    IF m IS NULL THEN RAISE EXCEPTION 'syntax error in COPY' USING ERRCODE = '42601'; END IF;
    target := pg_catalog.redshift_relation('COPY ' || m[1], 'COPY');
    SELECT array_agg(x[1] ORDER BY o) INTO tokens FROM regexp_matches(m[4], '''(?:[^''\\]|''''|\\.)*''|[^\s;]+', 'g') WITH ORDINALITY r(x, o);
    WHILE i <= coalesce(cardinality(tokens), 0) LOOP
        k := upper(tokens[i]);
        IF k IN ('ACCESS_KEY_ID', 'SECRET_ACCESS_KEY', 'SESSION_TOKEN', 'REGION', 'IAM_ROLE') THEN
            IF upper(tokens[i + 1]) = 'AS' THEN i := i + 1; END IF;
            opt := opt || jsonb_build_object(k, CASE WHEN tokens[i + 1] LIKE '''%' THEN pg_catalog.redshift_literal(tokens[i + 1]) ELSE tokens[i + 1] END);
            i := i + 2;
        ELSIF k IN ('MANIFEST', 'NOLOAD', 'CSV') THEN opt := opt || jsonb_build_object(k, true); i := i + 1;
        ELSIF k = 'FORMAT' THEN i := i + CASE WHEN upper(tokens[i + 1]) = 'AS' THEN 2 ELSE 1 END;
        ELSE RAISE EXCEPTION 'COPY option "%" is not supported', tokens[i] USING ERRCODE = '0A000';
        END IF;
    END LOOP;
    IF NOT opt ? 'MANIFEST' OR NOT opt ? 'CSV' THEN
        RAISE EXCEPTION 'only MANIFEST loads with FORMAT AS CSV are supported' USING ERRCODE = '0A000';
    END IF;
    IF opt ? 'IAM_ROLE' THEN
        -- A role is played by the stand-in's own keys, which the start script stores as database settings.
        opt := opt || jsonb_build_object('ACCESS_KEY_ID', current_setting('redshift.s3_access_key_id'),
            'SECRET_ACCESS_KEY', current_setting('redshift.s3_secret_access_key'));
    ELSIF NOT opt ? 'ACCESS_KEY_ID' OR NOT opt ? 'SECRET_ACCESS_KEY' THEN
        RAISE EXCEPTION 'no credentials in COPY' USING ERRCODE = '28000';
    END IF;
    IF m[2] IS NULL THEN
        SELECT array_agg(column_name::text ORDER BY ordinal_position) INTO names FROM pg_catalog.redshift_columns WHERE table_id = target;
    ELSE
        SELECT array_agg((parse_ident(x[1]))[1] ORDER BY o) INTO names FROM regexp_matches(m[2], '"(?:[^"]|"")*"|[^\s",]+', 'g') WITH ORDINALITY r(x, o);
    END IF;
    -- The staging table's text columns bear the target's names, so that PostgreSQL's messages name them.
    SELECT array_agg(format('CASE WHEN %I = ''\N''%s THEN NULL ELSE %I END%s', u.x,
            CASE WHEN t.type_category <> 'S' THEN format(' OR %I = ''''', u.x) ELSE '' END, u.x,
            CASE WHEN t.type_category <> 'S' THEN '::' || format_type(t.type_id, NULL) ELSE '' END) ORDER BY u.o) INTO exprs
    FROM unnest(names) WITH ORDINALITY u(x, o) LEFT JOIN pg_catalog.redshift_columns t ON t.table_id = target AND t.column_name = u.x;
    ins := format('INSERT INTO %s (%s) SELECT %s FROM pg_temp.redshift_copy_rows', target,
        (SELECT string_agg(quote_ident(x), ', ') FROM unnest(names) x), array_to_string(exprs, ', '));

    DROP TABLE IF EXISTS pg_temp.redshift_copy_text;
    CREATE TEMP TABLE redshift_copy_text (rs_line bigint GENERATED ALWAYS AS IDENTITY, line text);
    PERFORM pg_catalog.redshift_s3_read('pg_temp.redshift_copy_text', pg_catalog.redshift_literal(m[3]), opt->>'ACCESS_KEY_ID',
        opt->>'SECRET_ACCESS_KEY', opt->>'SESSION_TOKEN', coalesce(opt->>'REGION', 'us-east-1'), true);
    SELECT string_agg(coalesce(line, ''), E'\n' ORDER BY rs_line)::jsonb INTO manifest FROM pg_temp.redshift_copy_text;
    DROP TABLE pg_temp.redshift_copy_text;
    IF jsonb_typeof(manifest->'entries') IS DISTINCT FROM 'array' THEN
        RAISE EXCEPTION 'Manifest file is not in correct json format' USING ERRCODE = '22023';
    END IF;

    FOR entry IN SELECT * FROM jsonb_array_elements(manifest->'entries') LOOP
        file := entry->>'url';
        DROP TABLE IF EXISTS pg_temp.redshift_copy_rows;
        EXECUTE format('CREATE TEMP TABLE redshift_copy_rows (rs_line bigint GENERATED ALWAYS AS IDENTITY, %s)',
            (SELECT string_agg(format('%I text', x), ', ') FROM unnest(names) x));
        BEGIN
            PERFORM pg_catalog.redshift_s3_read('pg_temp.redshift_copy_rows', file, opt->>'ACCESS_KEY_ID', opt->>'SECRET_ACCESS_KEY',
                opt->>'SESSION_TOKEN', coalesce(opt->>'REGION', 'us-east-1'), false);
        EXCEPTION WHEN SQLSTATE '58030' THEN
            IF (entry->>'mandatory')::boolean THEN RAISE; END IF;
            CONTINUE;
        WHEN OTHERS THEN
            -- A malformed line: PostgreSQL's COPY names it in the context.
            GET STACKED DIAGNOSTICS msg = MESSAGE_TEXT, ctx = PG_EXCEPTION_CONTEXT, state = RETURNED_SQLSTATE;
            bad := (regexp_match(ctx, 'line (\d+)'))[1]::bigint;
        END;
        IF state IS NULL THEN
            BEGIN
                EXECUTE ins;
                GET DIAGNOSTICS n = ROW_COUNT;
                -- NOLOAD checks every row as a load would and then undoes it.
                IF opt ? 'NOLOAD' THEN RAISE EXCEPTION USING ERRCODE = 'RSNOL'; END IF;
                loaded := loaded + n;
            EXCEPTION WHEN SQLSTATE 'RSNOL' THEN NULL;
            WHEN OTHERS THEN
                GET STACKED DIAGNOSTICS msg = MESSAGE_TEXT, state = RETURNED_SQLSTATE;
            END;
        END IF;
        IF state IS NOT NULL AND bad IS NULL THEN
            -- Only a failed load is retried row by row, and then column by column, to name the bad value.
            FOR n IN SELECT rs_line FROM pg_temp.redshift_copy_rows ORDER BY rs_line LOOP
                BEGIN
                    EXECUTE ins || ' WHERE rs_line = $1' USING n;
                EXCEPTION WHEN OTHERS THEN
                    GET STACKED DIAGNOSTICS msg = MESSAGE_TEXT, state = RETURNED_SQLSTATE;
                    bad := n;
                    EXIT;
                END;
            END LOOP;
            EXECUTE format('CREATE TEMP TABLE redshift_copy_probe AS SELECT %s FROM %s WITH NO DATA',
                (SELECT string_agg(quote_ident(x), ', ') FROM unnest(names) x), target);
            col := 1;
            WHILE bad IS NOT NULL AND col <= cardinality(names) LOOP
                BEGIN
                    EXECUTE format('INSERT INTO pg_temp.redshift_copy_probe (%I) SELECT %s FROM pg_temp.redshift_copy_rows WHERE rs_line = $1',
                        names[col], exprs[col]) USING bad;
                EXCEPTION WHEN OTHERS THEN EXIT;
                END;
                col := col + 1;
            END LOOP;
        END IF;
        IF state IS NOT NULL THEN
            PERFORM pg_catalog.redshift_log_load_error(txid_current(), file, bad, names[col],
                (SELECT full_type FROM pg_catalog.redshift_columns WHERE table_id = target AND column_name = names[col]), state, msg);
            RAISE EXCEPTION 'Load into table ''%'' failed. Check ''sys_load_error_detail'' system table for details.', target
                USING ERRCODE = state, DETAIL = msg;
        END IF;
        DROP TABLE pg_temp.redshift_copy_rows;
    END LOOP;
    PERFORM set_config('redshift.last_copy_count', loaded::text, false);
    RETURN loaded;
END $$;
