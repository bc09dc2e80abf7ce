-- Cache of the downloaded versions of WProg.afs, read and written by General.
CREATE TABLE master..[ProgramasDescargados] (VersionProg int, Programa varbinary(max))
