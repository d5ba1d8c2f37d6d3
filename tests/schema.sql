-- For the tests alone, loaded after example/schema.sql: a result with two columns of the same name.
USE appointments;
CREATE PROCEDURE usp_SlotIdTwice() SELECT UUID() AS SlotId, UUID() AS SlotId;
