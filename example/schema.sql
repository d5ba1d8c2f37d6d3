-- The appointments database (MariaDB), loaded as root. Loading it again starts from an empty database.
DROP DATABASE IF EXISTS appointments;
CREATE DATABASE appointments;
CREATE USER IF NOT EXISTS 'appointments'@'localhost' IDENTIFIED BY 'Appointments-1';
GRANT ALL PRIVILEGES ON appointments.* TO 'appointments'@'localhost';
USE appointments;

CREATE TABLE Slot (
	SlotId CHAR(36) NOT NULL PRIMARY KEY,
	ProviderId CHAR(36) NOT NULL,
	StartTime DATETIME NOT NULL
);

DELIMITER //

-- Adds a slot; RETURN_VALUE stands for the procedure's return value: the rows added.
CREATE PROCEDURE usp_SlotAdd(IN ProviderId CHAR(36), IN StartTime DATETIME, OUT SlotId CHAR(36), OUT RETURN_VALUE INT)
BEGIN
	SET SlotId = UUID();
	INSERT INTO Slot (SlotId, ProviderId, StartTime) VALUES (SlotId, ProviderId, StartTime);
	SET RETURN_VALUE = ROW_COUNT();
END //

-- Finds slots by provider and slot; a NULL matches any.
CREATE PROCEDURE usp_SlotFind(IN ProviderId CHAR(36), IN SlotId CHAR(36))
BEGIN
	SELECT s.SlotId, s.ProviderId, s.StartTime FROM Slot s
	WHERE (ProviderId IS NULL OR s.ProviderId = ProviderId) AND (SlotId IS NULL OR s.SlotId = SlotId)
	ORDER BY s.StartTime;
END //

DELIMITER ;
