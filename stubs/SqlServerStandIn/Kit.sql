-- The SQL Server stand-in's kit: what every PostgreSQL database behind it holds so that translated
-- T-SQL runs - the schemas dbo, sys and tsql_is (INFORMATION_SCHEMA), the built-in functions the
-- callers use, bit comparisons with integers, a case-insensitive collation and the catalog views.
-- Installed into template1 (so CREATE DATABASE copies it) and into master; safe to run again.
CREATE SCHEMA IF NOT EXISTS tsql;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE SCHEMA IF NOT EXISTS tsql_is;

DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_collation WHERE collname = 'ci') THEN
    CREATE COLLATION tsql.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
  END IF;
END $$;

-- The original spelling of every name a DDL statement used: PostgreSQL folds names to lower case.
CREATE TABLE IF NOT EXISTS tsql.names (lname text PRIMARY KEY, name text NOT NULL);

-- A bit column is boolean: 1 and 0 go into it, and it compares with integers, as in SQL Server.
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype AND castcontext = 'e';
CREATE OR REPLACE FUNCTION tsql.bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OR REPLACE FUNCTION tsql.bit_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE OR REPLACE FUNCTION tsql.bit_eq(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $2 = ($1 <> 0)';
CREATE OR REPLACE FUNCTION tsql.bit_ne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $2 <> ($1 <> 0)';
DO $$ BEGIN
  CREATE OPERATOR tsql.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql.bit_eq);
  CREATE OPERATOR tsql.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql.bit_ne);
  CREATE OPERATOR tsql.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql.bit_eq);
  CREATE OPERATOR tsql.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql.bit_ne);
EXCEPTION WHEN duplicate_function THEN NULL;
END $$;

-- Date and time.
CREATE OR REPLACE FUNCTION tsql.sysutcdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT (statement_timestamp() AT TIME ZONE 'UTC')::timestamp$$;
CREATE OR REPLACE FUNCTION tsql.getutcdate() RETURNS timestamp(3) LANGUAGE sql STABLE AS $$SELECT (statement_timestamp() AT TIME ZONE 'UTC')::timestamp(3)$$;
CREATE OR REPLACE FUNCTION tsql.sysdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$SELECT localtimestamp$$;
CREATE OR REPLACE FUNCTION tsql.getdate() RETURNS timestamp(3) LANGUAGE sql STABLE AS $$SELECT localtimestamp(3)$$;
CREATE OR REPLACE FUNCTION tsql.sysdatetimeoffset() RETURNS timestamptz LANGUAGE sql STABLE AS $$SELECT statement_timestamp()$$;
CREATE OR REPLACE FUNCTION tsql.newsequentialid() RETURNS uuid LANGUAGE sql VOLATILE AS $$SELECT gen_random_uuid()$$;
CREATE OR REPLACE FUNCTION tsql.newid() RETURNS uuid LANGUAGE sql VOLATILE AS $$SELECT gen_random_uuid()$$;

-- Strings: DATALENGTH counts bytes, two per nvarchar character.
CREATE OR REPLACE FUNCTION tsql.datalength(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT 2 * char_length($1)';
CREATE OR REPLACE FUNCTION tsql.datalength(bytea) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT octet_length($1)';
CREATE OR REPLACE FUNCTION tsql.quotename(text) RETURNS text LANGUAGE sql IMMUTABLE AS $$SELECT '[' || replace($1, ']', ']]') || ']'$$;
CREATE OR REPLACE FUNCTION tsql.charindex(text, text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT strpos($2, $1)';

-- TRY_CONVERT: NULL where SQL Server's conversion fails.
CREATE OR REPLACE FUNCTION tsql.try_numeric(text, integer, integer) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN $1 COLLATE "C" ~ '^\s*[-+]?(\d+\.?\d*|\.\d+)\s*$' AND abs(round(btrim($1)::numeric, $3)) < 10::numeric ^ ($2 - $3)
              THEN round(btrim($1)::numeric, $3) END$$;
CREATE OR REPLACE FUNCTION tsql.try_numeric(numeric, integer, integer) RETURNS numeric LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN abs(round($1, $3)) < 10::numeric ^ ($2 - $3) THEN round($1, $3) END$$;
CREATE OR REPLACE FUNCTION tsql.try_bigint(text) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN $1 COLLATE "C" ~ '^\s*[-+]?\d{1,19}\s*$' AND btrim($1)::numeric BETWEEN -9223372036854775808 AND 9223372036854775807
              THEN btrim($1)::bigint END$$;
CREATE OR REPLACE FUNCTION tsql.try_bigint(numeric) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN trunc($1) BETWEEN -9223372036854775808 AND 9223372036854775807 THEN trunc($1)::bigint END$$;
CREATE OR REPLACE FUNCTION tsql.try_int(text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN $1 COLLATE "C" ~ '^\s*[-+]?\d{1,10}\s*$' AND btrim($1)::numeric BETWEEN -2147483648 AND 2147483647
              THEN btrim($1)::integer END$$;
CREATE OR REPLACE FUNCTION tsql.try_int(numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN trunc($1) BETWEEN -2147483648 AND 2147483647 THEN trunc($1)::integer END$$;
CREATE OR REPLACE FUNCTION tsql.try_date(text, integer DEFAULT NULL) RETURNS date LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
  IF $1 IS NULL OR btrim($1) COLLATE "C" !~ '^(\d{4}-\d{1,2}-\d{1,2}|\d{8})$' THEN RETURN NULL; END IF;
  RETURN btrim($1)::date;
EXCEPTION WHEN others THEN RETURN NULL;
END $$;
CREATE OR REPLACE FUNCTION tsql.try_date(timestamp, integer DEFAULT NULL) RETURNS date LANGUAGE sql IMMUTABLE AS 'SELECT $1::date';

-- Names as SQL Server shows them: the spelling DDL used, else PostgreSQL's.
DO $$ BEGIN
  CREATE DOMAIN tsql.sysname AS varchar(256) COLLATE tsql.ci;
EXCEPTION WHEN duplicate_object THEN NULL;
END $$;
CREATE OR REPLACE FUNCTION tsql.spelled(text) RETURNS tsql.sysname LANGUAGE sql STABLE AS
  $$SELECT COALESCE((SELECT n.name FROM tsql.names n WHERE n.lname = $1), $1)$$;

-- The object and database functions, on PostgreSQL's catalog.
CREATE OR REPLACE FUNCTION tsql.object_id(name text, type text DEFAULT NULL) RETURNS integer LANGUAGE plpgsql STABLE AS $$
DECLARE parts text[]; rel text; sch text; db text; r regclass;
BEGIN
  IF name IS NULL THEN RETURN NULL; END IF;
  parts := string_to_array(name, '.');
  rel := lower(btrim(parts[array_length(parts, 1)], '[]"'));
  sch := CASE WHEN array_length(parts, 1) >= 2 THEN lower(btrim(parts[array_length(parts, 1) - 1], '[]"')) END;
  db := CASE WHEN array_length(parts, 1) >= 3 THEN lower(btrim(parts[array_length(parts, 1) - 2], '[]"')) END;
  IF left(rel, 1) = '#' THEN sch := 'pg_temp';
  ELSIF db IS NOT NULL AND db <> '' AND db <> current_database() THEN RETURN NULL;
  ELSIF sch IS NULL OR sch = '' THEN sch := 'dbo'; END IF;
  r := to_regclass(quote_ident(sch) || '.' || quote_ident(rel));
  IF r IS NULL THEN RETURN NULL; END IF;
  IF type IS NOT NULL AND upper(btrim(type)) IN ('U', 'V')
     AND NOT EXISTS (SELECT 1 FROM pg_class c WHERE c.oid = r AND c.relkind IN ('r', 'p', 'v')) THEN RETURN NULL; END IF;
  RETURN r::oid::integer;
END $$;
CREATE OR REPLACE FUNCTION tsql.col_length(tab text, col text) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN a.atttypid IN ('varchar'::regtype, 'bpchar'::regtype) AND a.atttypmod > 0 THEN 2 * (a.atttypmod - 4)
              WHEN a.atttypid IN ('text'::regtype, 'bytea'::regtype) THEN -1
              WHEN a.atttypid = 'numeric'::regtype THEN 9
              WHEN a.atttypid = 'bool'::regtype THEN 1
              WHEN a.atttypid = 'date'::regtype THEN 3
              WHEN a.atttypid = 'timestamp'::regtype THEN 8
              ELSE a.attlen::integer END
  FROM pg_attribute a
  WHERE a.attrelid = tsql.object_id(tab)::oid AND a.attname = lower(col) AND a.attnum > 0 AND NOT a.attisdropped$$;
CREATE OR REPLACE FUNCTION tsql.columnproperty(id integer, col text, property text) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT CASE lower(property) WHEN 'columnid' THEN a.attnum::integer
                              WHEN 'allowsnull' THEN CASE WHEN a.attnotnull THEN 0 ELSE 1 END
                              WHEN 'isidentity' THEN CASE WHEN a.attidentity <> '' THEN 1 ELSE 0 END END
  FROM pg_attribute a WHERE a.attrelid = id::oid AND a.attname = lower(col) AND a.attnum > 0 AND NOT a.attisdropped$$;
CREATE OR REPLACE FUNCTION tsql.db_id(text DEFAULT NULL) RETURNS integer LANGUAGE sql STABLE AS
  $$SELECT oid::integer FROM pg_database WHERE datname = lower(COALESCE($1, current_database()))$$;
CREATE OR REPLACE FUNCTION tsql.db_name() RETURNS varchar LANGUAGE sql STABLE AS 'SELECT current_database()::varchar';
CREATE OR REPLACE FUNCTION tsql.schema_id(text) RETURNS integer LANGUAGE sql STABLE AS
  $$SELECT oid::integer FROM pg_namespace WHERE nspname = lower($1)$$;
CREATE OR REPLACE FUNCTION tsql.serverproperty(text) RETURNS varchar LANGUAGE sql STABLE AS $$
  SELECT CASE lower($1) WHEN 'productversion' THEN '16.0.1000.6' WHEN 'engineedition' THEN '3'
                        WHEN 'edition' THEN 'Developer Edition (64-bit)' WHEN 'productlevel' THEN 'RTM'
                        WHEN 'servername' THEN 'standin' WHEN 'collation' THEN 'SQL_Latin1_General_CP1_CI_AS' END::varchar$$;
CREATE OR REPLACE FUNCTION tsql.has_perms_by_name(text, text, text) RETURNS integer LANGUAGE sql STABLE AS 'SELECT 1';

-- The catalog views the callers read (sys.* and INFORMATION_SCHEMA.*), names as spelled.
CREATE OR REPLACE VIEW sys.schemas AS
  SELECT tsql.spelled(n.nspname) AS name, n.oid::integer AS schema_id, 1 AS principal_id
  FROM pg_namespace n
  WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname NOT IN ('information_schema', 'tsql', 'tsql_is', 'public');
CREATE OR REPLACE VIEW sys.objects AS
  SELECT tsql.spelled(c.relname) AS name, c.oid::integer AS object_id, c.relnamespace::integer AS schema_id,
         (CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END)::varchar AS type,
         (CASE c.relkind WHEN 'v' THEN 'VIEW' ELSE 'USER_TABLE' END)::varchar AS type_desc
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind IN ('r', 'p', 'v') AND n.nspname NOT IN ('pg_catalog', 'information_schema', 'tsql', 'tsql_is', 'sys');
CREATE OR REPLACE VIEW sys.tables AS SELECT * FROM sys.objects WHERE type = 'U';
CREATE OR REPLACE VIEW sys.columns AS
  SELECT a.attrelid::integer AS object_id, tsql.spelled(a.attname) AS name, a.attnum::integer AS column_id,
         NOT a.attnotnull AS is_nullable, a.attidentity <> '' AS is_identity
  FROM pg_attribute a JOIN sys.objects o ON o.object_id = a.attrelid::integer
  WHERE a.attnum > 0 AND NOT a.attisdropped;
CREATE OR REPLACE VIEW sys.all_columns AS SELECT * FROM sys.columns;
CREATE OR REPLACE VIEW sys.indexes AS
  SELECT tsql.spelled(c.relname) AS name, i.indrelid::integer AS object_id, c.oid::integer AS index_id,
         i.indisunique AS is_unique, i.indisprimary AS is_primary_key, 2 AS type
  FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid;
CREATE OR REPLACE VIEW sys.extended_properties AS
  SELECT 1 AS class, 'MS_Description'::tsql.sysname AS name, d.objoid::integer AS major_id,
         d.objsubid AS minor_id, d.description::varchar AS value
  FROM pg_description d WHERE d.classoid = 'pg_class'::regclass;
CREATE OR REPLACE VIEW sys.databases AS
  SELECT datname::tsql.sysname AS name, oid::integer AS database_id FROM pg_database WHERE NOT datistemplate;
CREATE OR REPLACE VIEW tsql_is.schemata AS
  SELECT current_database()::varchar AS catalog_name, name AS schema_name FROM sys.schemas;
CREATE OR REPLACE VIEW tsql_is.tables AS
  SELECT current_database()::varchar AS table_catalog, tsql.spelled(n.nspname) AS table_schema,
         tsql.spelled(c.relname) AS table_name,
         (CASE c.relkind WHEN 'v' THEN 'VIEW' ELSE 'BASE TABLE' END)::varchar AS table_type
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind IN ('r', 'p', 'v') AND n.nspname NOT LIKE 'pg\_%'
    AND n.nspname NOT IN ('information_schema', 'tsql', 'tsql_is', 'sys');
CREATE OR REPLACE VIEW tsql_is.columns AS
  SELECT t.table_catalog, t.table_schema, t.table_name, tsql.spelled(a.attname) AS column_name,
         a.attnum::integer AS ordinal_position, pg_get_expr(d.adbin, d.adrelid)::varchar AS column_default,
         (CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END)::varchar AS is_nullable,
         format_type(a.atttypid, a.atttypmod)::varchar AS data_type,
         CASE WHEN a.atttypmod > 4 AND a.atttypid = 'varchar'::regtype THEN a.atttypmod - 4 END AS character_maximum_length
  FROM pg_attribute a
  JOIN pg_class c ON c.oid = a.attrelid
  JOIN pg_namespace n ON n.oid = c.relnamespace
  JOIN tsql_is.tables t ON t.table_schema = tsql.spelled(n.nspname) AND t.table_name = tsql.spelled(c.relname)
  LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
  WHERE a.attnum > 0 AND NOT a.attisdropped;
CREATE OR REPLACE VIEW tsql_is.table_constraints AS
  SELECT current_database()::varchar AS constraint_catalog, tsql.spelled(n.nspname) AS constraint_schema,
         tsql.spelled(k.conname) AS constraint_name, current_database()::varchar AS table_catalog,
         tsql.spelled(n.nspname) AS table_schema, tsql.spelled(c.relname) AS table_name,
         (CASE k.contype WHEN 'p' THEN 'PRIMARY KEY' WHEN 'u' THEN 'UNIQUE' WHEN 'f' THEN 'FOREIGN KEY'
                         WHEN 'c' THEN 'CHECK' ELSE 'OTHER' END)::varchar AS constraint_type
  FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname NOT IN ('information_schema', 'tsql', 'tsql_is', 'sys');
