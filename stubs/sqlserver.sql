-- Stand-in for SQL Server's catalogue, made in the MariaDB database that stands in for it: the
-- sysobjects view and the sp_pkeys, sp_columns and sp_fkeys procedures that DbProvider reads.
CREATE OR REPLACE VIEW sysobjects AS
    SELECT TABLE_NAME AS name, 'U' AS type FROM information_schema.TABLES
    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE';

-- MariaDB keeps no name for a primary key: PK_NAME is PK_<table>, the name the builder gives it.
CREATE OR REPLACE PROCEDURE sp_pkeys(IN ATable VARCHAR(128))
    SELECT COLUMN_NAME, CONCAT('PK_', TABLE_NAME) AS PK_NAME FROM information_schema.KEY_COLUMN_USAGE
    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = ATable AND CONSTRAINT_NAME = 'PRIMARY'
    ORDER BY ORDINAL_POSITION;

-- TYPE_NAME gives back SQL Server's name for each type that the OleDb stand-in translates, and for
-- nchar and nvarchar, which MariaDB keeps as char and varchar in utf8mb3.
CREATE OR REPLACE PROCEDURE sp_columns(IN ATable VARCHAR(128))
    SELECT COLUMN_NAME,
        CONCAT(CASE
            WHEN COLUMN_TYPE = 'tinyint(1)' THEN 'bit'
            WHEN DATA_TYPE = 'double' THEN 'float'
            WHEN DATA_TYPE = 'float' THEN 'real'
            WHEN COLUMN_TYPE = 'decimal(19,4)' THEN 'money'
            WHEN COLUMN_TYPE = 'decimal(10,4)' THEN 'smallmoney'
            WHEN DATA_TYPE = 'longblob' THEN 'image'
            WHEN DATA_TYPE = 'longtext' THEN 'ntext'
            WHEN CHARACTER_SET_NAME = 'utf8mb3' AND DATA_TYPE IN ('char', 'varchar') THEN CONCAT('n', DATA_TYPE)
            WHEN COLUMN_TYPE = 'char(36)' THEN 'uniqueidentifier'
            ELSE DATA_TYPE END,
            IF(EXTRA LIKE '%auto_increment%', ' identity', '')) AS TYPE_NAME,
        COALESCE(CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, 0) AS LENGTH,
        IS_NULLABLE
    FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = ATable
    ORDER BY ORDINAL_POSITION;

-- ATable is the referenced table, as in SQL Server's sp_fkeys.
CREATE OR REPLACE PROCEDURE sp_fkeys(IN ATable VARCHAR(128))
    SELECT TABLE_NAME AS FKTABLE_NAME, CONSTRAINT_NAME AS FK_NAME,
        REFERENCED_COLUMN_NAME AS PKCOLUMN_NAME, COLUMN_NAME AS FKCOLUMN_NAME
    FROM information_schema.KEY_COLUMN_USAGE
    WHERE TABLE_SCHEMA = DATABASE() AND REFERENCED_TABLE_NAME = ATable
    ORDER BY CONSTRAINT_NAME, ORDINAL_POSITION;
