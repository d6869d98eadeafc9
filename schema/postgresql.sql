-- PostgreSQL table for CloudMessaging / CloudSqlMessageQueue (long-poll messages).
-- A TablePrefix set on CloudMessaging is put before "Messages".
CREATE TABLE IF NOT EXISTS "Messages" (
    "MessageId" serial PRIMARY KEY,
    "QueueName" varchar(255) NOT NULL,
    "MessageBody" text,
    "DateTime" timestamp NOT NULL
);
