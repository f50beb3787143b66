CREATE TABLE Registered (
    email nvarchar(100) NOT NULL PRIMARY KEY,
    password nvarchar(100),
    first_name nvarchar(100),
    last_name nvarchar(100)
);
