-- Stand-in for the QRDM database on PostgreSQL: only the tables and columns that DorleVik's SQL
-- names, plus TaxRates, with the helpers that let its given SQL run unchanged. Not the real schema.

-- SQL Server's GETDATE(), called unquoted by the return-definition queries.
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT LOCALTIMESTAMP';

-- The code compares boolean columns with = 1 / = 0, as SQL Server's bit allows.
CREATE FUNCTION bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = bool_eq_int);

CREATE TABLE "DatabaseReleaseInfo" ("Version" integer NOT NULL, "MifMonth" timestamp NOT NULL, "Update" integer NOT NULL);

-- Geography and reporting
CREATE TABLE "State" ("GeoState" smallint PRIMARY KEY, "StateAbbr" varchar(2) NOT NULL, "StateName" varchar(30) NOT NULL, "ReturnsSupported" boolean NOT NULL);
CREATE TABLE "County" ("GeoState" smallint NOT NULL, "GeoCounty" smallint NOT NULL, "CountyName" varchar(30) NOT NULL);
CREATE TABLE "City" ("GeoState" smallint NOT NULL, "GeoCounty" smallint NOT NULL, "GeoCity" smallint NOT NULL, "CityName" varchar(30) NOT NULL);
CREATE TABLE "StateReporting" ("GeoState" smallint NOT NULL, "EffDate" timestamp NOT NULL, "EndEffDate" timestamp);
CREATE TABLE "CountyReporting" ("GeoState" smallint NOT NULL, "GeoCounty" smallint NOT NULL, "TaxCatCode" smallint NOT NULL, "EffDate" timestamp NOT NULL, "EndEffDate" timestamp);
CREATE TABLE "CityReporting" ("GeoState" smallint NOT NULL, "GeoCounty" smallint NOT NULL, "GeoCity" smallint NOT NULL, "TaxCatCode" smallint NOT NULL, "EffDate" timestamp NOT NULL, "EndEffDate" timestamp);
CREATE TABLE "TaxCategories" ("GeoState" smallint NOT NULL, "TaxCatCode" smallint NOT NULL, "TaxCatName" varchar(40) NOT NULL, "TaxCatType" smallint NOT NULL);
CREATE TABLE "TaxRates" ("GeoState" smallint NOT NULL, "GeoCounty" smallint NOT NULL, "GeoCity" smallint NOT NULL, "TaxCatCode" smallint NOT NULL,
    "EffDate" timestamp NOT NULL, "EndEffDate" timestamp, "StateRate" real NOT NULL, "CountyRate" real NOT NULL, "CityRate" real NOT NULL, "DistrictRate" real NOT NULL);

-- Returns and their settings
CREATE TABLE "ReturnDefinition" ("RetID" integer PRIMARY KEY, "Name" varchar(60) NOT NULL, "GeoState" smallint NOT NULL, "GeoCounty" smallint NOT NULL, "GeoCity" smallint NOT NULL,
    "DftFilingFreq" smallint NOT NULL, "ValidFreq" smallint NOT NULL, "Supported" boolean NOT NULL, "EndEffDate" timestamp, "FormID" integer NOT NULL);
CREATE TABLE "ReturnDefinitionHistory" ("RetID" integer NOT NULL, "TaxCats" varchar(40), "EffDate" timestamp NOT NULL, "EndEffDate" timestamp);
CREATE TABLE "ReturnRuleList" ("RuleID" integer PRIMARY KEY, "RetID" integer NOT NULL, "RuleType" smallint NOT NULL, "Label" varchar(60) NOT NULL);
CREATE TABLE "ReturnRuleOptionList" ("ListID" integer PRIMARY KEY, "RuleID" integer NOT NULL);
CREATE TABLE "FormSpecificSettings" ("FormID" integer NOT NULL, "SettingID" integer NOT NULL, "FieldType" smallint NOT NULL, "FieldLabel" varchar(60) NOT NULL, "FieldMaxWidth" smallint NOT NULL);
CREATE TABLE "StateSpecificSettings" ("SettingID" integer PRIMARY KEY, "GeoState" smallint NOT NULL, "FieldType" smallint NOT NULL, "Label" varchar(60) NOT NULL);
CREATE TABLE "StateSettingList" ("ListID" integer PRIMARY KEY, "SettingID" integer NOT NULL, "List Text" varchar(40) NOT NULL);
CREATE TABLE "DeductionCategories" ("CatID" integer PRIMARY KEY, "Category" varchar(40) NOT NULL, "VertexDft" boolean NOT NULL, "CatOrder" integer);
CREATE TABLE "StateDeductionCategories" ("GeoState" smallint NOT NULL, "CatID" integer NOT NULL);

-- The company profile
CREATE TABLE "Company" ("CmpID" serial PRIMARY KEY, "Code" varchar(15) NOT NULL, "Name" varchar(50) NOT NULL, "DBA" varchar(50), "Addr1" varchar(40),
    "City" varchar(30), "State" varchar(2), "Zip1" varchar(5), "FEIN_SSN" varchar(10), "SICCode" varchar(6), "GeoState" smallint NOT NULL, "CmpGUID" uuid NOT NULL,
    "WeekendsAndHolidays" smallint NOT NULL, "UseTaxCalendar" boolean NOT NULL, "TaxCalendarUpdate" smallint NOT NULL, "UseDocumentManager" boolean NOT NULL, "CompanyType" integer NOT NULL);
CREATE TABLE "DataOptions" ("CmpID" integer NOT NULL, "DataProv" smallint NOT NULL, "DataToBalTo" smallint NOT NULL, "EntryType" smallint NOT NULL);
CREATE TABLE "CompanyGlobalSettings" ("CmpID" integer NOT NULL, "CalcInt" boolean NOT NULL, "CalcPen" boolean NOT NULL, "Preparer" varchar(30), "PhoneNum" varchar(20));
CREATE TABLE "Division" ("DivID" serial PRIMARY KEY, "CmpID" integer NOT NULL, "Code" varchar(15) NOT NULL, "Name" varchar(30) NOT NULL, "Deactivated" boolean NOT NULL, "GeoState" smallint NOT NULL);
CREATE TABLE "Department" ("DeptID" serial PRIMARY KEY, "CmpID" integer NOT NULL, "DivID" integer, "Code" varchar(15) NOT NULL, "Name" varchar(30) NOT NULL, "Deactivated" boolean NOT NULL);
CREATE TABLE "Location" ("LocID" serial PRIMARY KEY, "CmpID" integer NOT NULL, "Code" varchar(15) NOT NULL, "Name" varchar(30) NOT NULL, "City" varchar(30), "State" varchar(2),
    "County" varchar(30), "Zip1" varchar(5), "GeoState" smallint NOT NULL, "InCity" boolean NOT NULL, "MasterDeactivated" boolean NOT NULL, "LocCreationDate" timestamp NOT NULL);
CREATE TABLE "LocationHistory" ("LocID" integer NOT NULL, "ReportingState" smallint NOT NULL, "Order" integer NOT NULL, "DateActivated" timestamp NOT NULL);
CREATE TABLE "LocationPhysicalHistory" ("LocID" integer NOT NULL, "EffDate" timestamp NOT NULL, "GeoCounty" smallint NOT NULL, "GeoCity" smallint NOT NULL);
CREATE TABLE "LocationSpecificSettings" ("LocID" integer NOT NULL, "SettingID" integer NOT NULL, "BoolVal" boolean NOT NULL, "TextVal" varchar(40), "ListVal" integer);
CREATE TABLE "ReturnsActive" ("CmpID" integer NOT NULL, "RetID" integer NOT NULL, "RegNum" varchar(25), "FilingFreq" smallint NOT NULL, "DueDay" integer, "FYStart" smallint NOT NULL);
-- BoolVal here is only ever set to 1 by an UPDATE, so it is a number, not a boolean.
CREATE TABLE "ReturnsRuleSettings" ("CmpID" integer NOT NULL, "RetID" integer NOT NULL, "RuleID" integer NOT NULL, "BoolVal" smallint NOT NULL DEFAULT 0, "TextVal" varchar(40), "ListVal" integer);
CREATE TABLE "ReturnsSpecSettings" ("CmpID" integer NOT NULL, "RetID" integer NOT NULL, "SettingID" integer NOT NULL, "BoolVal" smallint NOT NULL DEFAULT 0, "TextVal" varchar(60));
CREATE TABLE "ReturnSchedules" ("CmpID" integer NOT NULL, "RetID" integer NOT NULL, "SchedID" integer NOT NULL);
CREATE TABLE "ReturnsPpmtSettings" ("CmpID" integer NOT NULL, "RetID" integer NOT NULL, "LocID" integer NOT NULL);
CREATE TABLE "ReturnsSchedSpecSettings" ("CmpID" integer NOT NULL, "RetID" integer NOT NULL);
-- DftCat is written as the literal 0.
CREATE TABLE "CompanyDeductions" ("CmpID" integer NOT NULL, "DedType" smallint NOT NULL, "CatID" integer NOT NULL, "Code1" varchar(1), "Code2" varchar(1), "Code3" varchar(1),
    "Code4" varchar(1), "Code5" varchar(1), "Code6" varchar(1), "Code7" varchar(1), "Code8" varchar(1), "Code9" varchar(1), "Code10" varchar(1), "DftCat" smallint NOT NULL);
CREATE TABLE "StateDeductions" ("CmpID" integer NOT NULL, "GeoState" smallint NOT NULL, "DedType" smallint NOT NULL, "CatID" integer NOT NULL, "Code1" varchar(1), "Code2" varchar(1),
    "Code3" varchar(1), "Code4" varchar(1), "Code5" varchar(1), "Code6" varchar(1), "Code7" varchar(1), "Code8" varchar(1), "Code9" varchar(1), "Code10" varchar(1), "DftCat" smallint NOT NULL);
CREATE TABLE "CompanyExtraTriggers" ("CmpID" integer NOT NULL, "Blank" varchar(1));
CREATE TABLE "PmtReqSettings" ("CmpID" integer NOT NULL, "GeoState" smallint NOT NULL, "PmtReqDate" smallint NOT NULL, "PmtReqName1" varchar(40), "PmtReqTitle1" varchar(30), "ZeroSuppressionFlag" boolean NOT NULL);

-- Imports
CREATE TABLE "ImportTypes" ("ImpTypeID" integer PRIMARY KEY, "Name" varchar(60) NOT NULL, "ImpType" smallint NOT NULL, "ImpSubType" smallint NOT NULL, "UserType" boolean NOT NULL, "DisplayOrder" integer NOT NULL);
CREATE TABLE "ImportFields" ("FieldID" integer PRIMARY KEY, "ImpTypeID" integer NOT NULL, "Name" varchar(60) NOT NULL, "ListID" integer NOT NULL, "FieldType" smallint NOT NULL,
    "MinWidth" smallint NOT NULL, "MaxWidth" integer NOT NULL, "ReqFieldGroup" smallint NOT NULL);
CREATE TABLE "ImportSetups" ("ImpSetupID" serial PRIMARY KEY, "ImpTypeID" integer NOT NULL, "Name" varchar(60) NOT NULL, "TaxCatCode" smallint NOT NULL, "Delimiter" varchar(1),
    "UserCreated" boolean NOT NULL, "ImportErrorFlag" boolean NOT NULL, "ImportErrorCount" smallint NOT NULL, "ImportErrorThreshold" smallint NOT NULL, "ImportMinSampleSize" smallint NOT NULL,
    "ImportPrefixCheck" boolean NOT NULL, "ImportCompressionCheck" boolean NOT NULL, "ImportCountyCheck" boolean NOT NULL, "ImportNoSumCheck" boolean NOT NULL,
    "ImportFillBlankTaxCat" boolean NOT NULL, "SuppressLocationWarning" boolean NOT NULL, "ImportMultiMatchOption" smallint NOT NULL, "SuppressMultiMatchWarnings" boolean NOT NULL,
    "ValidateProvidedRates" boolean NOT NULL, "FileType" smallint NOT NULL, "TextQualifier" varchar(1), "DataStartLine" smallint NOT NULL, "UseLocForGeoCode" boolean NOT NULL,
    "SupressWarn25" boolean NOT NULL, "TreatJurisWarnAsError" boolean NOT NULL, "FolderImportErrorFlag" boolean NOT NULL, "FolderImportErrorCount" smallint NOT NULL,
    "FolderImportErrorThreshold" smallint NOT NULL, "FolderImportMinSampleSize" smallint NOT NULL, "ImportInputPath" varchar(260), "ImportErrorPath" varchar(260));
CREATE TABLE "ImportSetupFields" ("ImpSetupFieldID" serial PRIMARY KEY, "ImpSetupID" integer NOT NULL, "FieldID" integer NOT NULL, "Start" smallint NOT NULL, "Width" smallint NOT NULL);
-- ImportErrorReportGenerator's SQL is unquoted, so this table's names are folded to lower case.
CREATE TABLE ImportErrors (ImpAuditID integer NOT NULL, RecNum integer NOT NULL, ErrNum integer NOT NULL, Status varchar(20), Description varchar(200),
    GeoCode varchar(9), LocCode varchar(15), TaxCatCode varchar(5), CompanyCode varchar(15));

-- The return activation procedures that CompanyProfileBuilder calls with CALL.
CREATE PROCEDURE "RetAddRetRuleSettings"(qCmpID integer, qRetID integer) LANGUAGE sql AS $$
    INSERT INTO "ReturnsRuleSettings" ("CmpID", "RetID", "RuleID")
    SELECT qCmpID, qRetID, "RuleID" FROM "ReturnRuleList" WHERE "RetID" = qRetID;
$$;
CREATE PROCEDURE "RetAddRetSpecSettings"(qCmpID integer, qRetID integer) LANGUAGE sql AS $$
    INSERT INTO "ReturnsSpecSettings" ("CmpID", "RetID", "SettingID")
    SELECT qCmpID, qRetID, f."SettingID" FROM "FormSpecificSettings" f
    JOIN "ReturnDefinition" rd ON rd."FormID" = f."FormID" WHERE rd."RetID" = qRetID;
$$;
CREATE PROCEDURE "RetActivateSched"(qCmpID integer, qRetID integer, qSchedID integer) LANGUAGE sql AS $$
    INSERT INTO "ReturnSchedules" VALUES (qCmpID, qRetID, qSchedID);
$$;
CREATE PROCEDURE "RetAddRetPpmtSettings"(qCmpID integer, qRetID integer, qLocID integer) LANGUAGE sql AS $$
    INSERT INTO "ReturnsPpmtSettings" VALUES (qCmpID, qRetID, qLocID);
$$;
CREATE PROCEDURE "RetAddSchedSpecSettings"(qCmpID integer, qRetID integer) LANGUAGE sql AS $$
    INSERT INTO "ReturnsSchedSpecSettings" VALUES (qCmpID, qRetID);
$$;
