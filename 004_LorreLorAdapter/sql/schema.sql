-- The adapter's database on MariaDB: run once as the server's root,
--   mysql -uroot < 004_LorreLorAdapter/sql/schema.sql
CREATE DATABASE IF NOT EXISTS lorrelor;
CREATE USER IF NOT EXISTS 'lorrelor'@'localhost' IDENTIFIED BY 'lorrelor';
CREATE USER IF NOT EXISTS 'lorrelor'@'127.0.0.1' IDENTIFIED BY 'lorrelor';
GRANT ALL PRIVILEGES ON lorrelor.* TO 'lorrelor'@'localhost';
GRANT ALL PRIVILEGES ON lorrelor.* TO 'lorrelor'@'127.0.0.1';
USE lorrelor;

-- Each call of the procedure: the command (OLDBIN or WAFERBIN) and its bin string.
CREATE TABLE IF NOT EXISTS BinAgent (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Cmd VARCHAR(32) NOT NULL,
  BinString VARCHAR(4000) NOT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DROP PROCEDURE IF EXISTS USP_BinAgent_CallSP;
DELIMITER //
CREATE PROCEDURE USP_BinAgent_CallSP(IN CMD VARCHAR(32), IN Bin_string VARCHAR(4000))
BEGIN
  INSERT INTO BinAgent (Cmd, BinString) VALUES (CMD, Bin_string);
END //
DELIMITER ;
