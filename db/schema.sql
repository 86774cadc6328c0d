-- HermesServer's database on MariaDB (lower_case_table_names=1): the tables and procedures that
-- src/HermesServer.cs names. Loading it again keeps what is stored.
CREATE DATABASE IF NOT EXISTS hermes;
CREATE USER IF NOT EXISTS 'hermes'@'localhost' IDENTIFIED BY 'hermes';
CREATE USER IF NOT EXISTS 'hermes'@'127.0.0.1' IDENTIFIED BY 'hermes';
GRANT ALL ON hermes.* TO 'hermes'@'localhost', 'hermes'@'127.0.0.1';
USE hermes;

-- tfId stays out of value lists: "insert into TestFeatureTable values(5 values)"; tfLastUpdateDate is
-- the DLL's time as text to the 100 ns tick, so that an unchanged DLL is not newer than its registration
CREATE TABLE IF NOT EXISTS TestFeatureTable
(
	tfId INT AUTO_INCREMENT PRIMARY KEY INVISIBLE,
	tfName VARCHAR(255),
	tfDescription VARCHAR(1024),
	tfLastUpdateDate VARCHAR(27),
	tfAssemblyName VARCHAR(255),
	tfClassName VARCHAR(255)
);
CREATE TABLE IF NOT EXISTS TestCaseTable
(
	tcId INT,
	tcAuthor VARCHAR(255),
	tcDescription VARCHAR(1024),
	tcFeatureId INT
);
CREATE TABLE IF NOT EXISTS TestTaskTable
(
	ttTaskId INT AUTO_INCREMENT PRIMARY KEY,
	ttTaskName VARCHAR(255),
	ttTaskOwner VARCHAR(255),
	ttTaskStartDate DATETIME,
	ttTaskEndDate DATETIME
);
CREATE TABLE IF NOT EXISTS TestResultTable
(
	trTesttaskid INT,
	trTestid INT,
	trTesthost VARCHAR(255),
	trTestresult VARCHAR(255)
);

CREATE OR REPLACE FUNCTION getdate() RETURNS DATETIME NOT DETERMINISTIC NO SQL RETURN NOW();

-- no row for an assembly that is not registered
CREATE OR REPLACE PROCEDURE SP_GETLASTUPDATEOFFEATURE(IN tfAssemblyName VARCHAR(255))
	SELECT f.tfLastUpdateDate FROM TestFeatureTable f WHERE f.tfAssemblyName = tfAssemblyName
		ORDER BY f.tfLastUpdateDate DESC LIMIT 1;

DELIMITER //
CREATE OR REPLACE PROCEDURE SP_CLEANTESTCASE(IN tfAssemblyName VARCHAR(255))
BEGIN
	DELETE c FROM TestCaseTable c JOIN TestFeatureTable f ON c.tcFeatureId = f.tfId WHERE f.tfAssemblyName = tfAssemblyName;
	DELETE f FROM TestFeatureTable f WHERE f.tfAssemblyName = tfAssemblyName;
END//

CREATE OR REPLACE PROCEDURE sp_CreateNewTask(IN ttTaskName VARCHAR(255), IN ttTaskOwner VARCHAR(255))
BEGIN
	INSERT INTO TestTaskTable (ttTaskName, ttTaskOwner, ttTaskStartDate) VALUES (ttTaskName, ttTaskOwner, getdate());
	SELECT t.ttTaskId AS LastId FROM TestTaskTable t WHERE t.ttTaskId = LAST_INSERT_ID();
END//
DELIMITER ;
