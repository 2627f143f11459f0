-- Tables that VellaZa touches (plainest form); on MariaDB the database dbo stands for the dbo schema
CREATE DATABASE IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo.TF_Licence
(
    TF_Id INT AUTO_INCREMENT PRIMARY KEY,
    MachineCode NVARCHAR(100) NOT NULL
);
CREATE TABLE IF NOT EXISTS dbo.TF_AutoUpdateLog
(
    TF_Id INT AUTO_INCREMENT PRIMARY KEY,
    MachineCodePointer INT NOT NULL,
    `Date` INT NOT NULL,
    `Time` INT NOT NULL,
    isServer BIT NOT NULL,
    isRecorder BIT NOT NULL,
    PC_Name NVARCHAR(100) NOT NULL
);
