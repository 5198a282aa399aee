-- Reference data for the QRDM stand-in: two states (AZ with state reporting, CO with county and
-- city reporting only), their returns, settings, deductions, import types and tax rates.

INSERT INTO "DatabaseReleaseInfo" VALUES (41, '2026-04-01', 5);

INSERT INTO "State" VALUES (3, 'AZ', 'Arizona', true), (6, 'CO', 'Colorado', true), (9, 'DE', 'Delaware', false);
INSERT INTO "County" VALUES (3, 1, 'Maricopa'), (3, 2, 'Pima'), (6, 1, 'Denver'), (6, 2, 'El Paso');
INSERT INTO "City" VALUES
    (3, 1, 1, 'Phoenix'), (3, 1, 2, 'Mesa'), (3, 1, 3, 'Tempe'), (3, 1, 4, 'Chandler'),
    (3, 2, 1, 'Tucson'), (3, 2, 2, 'Marana'), (3, 2, 3, 'Oro Valley'), (3, 2, 4, 'Sahuarita'),
    (6, 1, 1, 'Denver'), (6, 1, 2, 'Glendale'), (6, 1, 3, 'Sheridan'), (6, 1, 4, 'Englewood'),
    (6, 2, 1, 'Colorado Springs'), (6, 2, 2, 'Fountain'), (6, 2, 3, 'Monument'), (6, 2, 4, 'Manitou Springs');

-- AZ: every city is active through state reporting. CO: county 1 through county reporting,
-- Colorado Springs through city reporting; Fountain's city reporting has ended.
INSERT INTO "StateReporting" VALUES (3, '2020-01-01', NULL), (6, '2010-01-01', '2015-01-01');
INSERT INTO "CountyReporting" VALUES (6, 1, 1, '2020-01-01', NULL), (6, 1, 2, '2020-01-01', NULL), (6, 1, 5, '2020-01-01', NULL),
    (3, 2, 1, '2020-01-01', NULL);
INSERT INTO "CityReporting" VALUES (6, 2, 1, 1, '2020-01-01', NULL), (6, 2, 1, 3, '2020-01-01', NULL),
    (6, 2, 2, 1, '2020-01-01', '2025-01-01'), (3, 1, 1, 1, '2020-01-01', NULL), (3, 1, 1, 2, '2020-01-01', NULL);

INSERT INTO "TaxCategories"
SELECT s.g, c.code, 'Category ' || c.code, CASE WHEN c.code <= 4 THEN 0 WHEN c.code <= 6 THEN 1 ELSE 2 END
FROM (VALUES (3), (6)) s(g) CROSS JOIN generate_series(1, 7) c(code);

-- Rates for every city and county (GeoCity 0) and category; AZ's rates changed on 2024-01-01.
INSERT INTO "TaxRates"
SELECT p."GeoState", p."GeoCounty", p.city, c.cat, r.eff, r.endeff, r.st, r.co, r.ci, r.di
FROM (SELECT "GeoState", "GeoCounty", "GeoCity" AS city FROM "City"
      UNION SELECT "GeoState", "GeoCounty", 0 FROM "County") p
CROSS JOIN generate_series(1, 6) c(cat)
JOIN (VALUES (3::smallint, '2020-01-01'::timestamp, '2024-01-01'::timestamp, 0.05::real, 0::real, 0::real, 0::real),
             (3, '2024-01-01', NULL, 0.056, 0.007, 0.02, 0),
             (6, '2020-01-01', NULL, 0.029, 0.01, 0.035, 0.001)) r(g, eff, endeff, st, co, ci, di)
  ON r.g = p."GeoState";

INSERT INTO "ReturnDefinition" VALUES
    (100, 'AZ TPT-2', 3, 0, 0, 1, 7, true, NULL, 1),
    (101, 'AZ TPT-EZ', 3, 0, 0, 4, 1, true, NULL, 1),
    (102, 'Phoenix Privilege Tax', 3, 1, 1, 1, 7, true, NULL, 1),
    (103, 'AZ Retired Form', 3, 0, 0, 1, 7, false, NULL, 1),
    (200, 'CO DR 0100', 6, 0, 0, 1, 7, true, NULL, 2),
    (201, 'CO DR 0100 (2019)', 6, 0, 0, 1, 7, true, '2020-01-01', 2);
-- 'x' (0x78) marks tax categories 1 to 4.
INSERT INTO "ReturnDefinitionHistory" VALUES (100, 'x', '2020-01-01', NULL), (101, 'x', '2020-01-01', NULL), (200, 'p', '2020-01-01', NULL);

INSERT INTO "ReturnRuleList" VALUES (1, 100, 0, 'Round amounts'), (2, 100, 1, 'Account code'), (3, 100, 3, 'Filing method'), (4, 200, 3, 'Payment method');
INSERT INTO "ReturnRuleOptionList" VALUES (1, 3), (2, 3), (3, 4);
INSERT INTO "FormSpecificSettings" VALUES (1, 1, 0, 'E-file', 1), (1, 2, 1, 'Owner name', 30), (1, 3, 1, 'PIN code', 1), (2, 4, 1, 'Contact email', 40);

INSERT INTO "StateSpecificSettings" VALUES (1, 3, 0, 'Has physical presence'), (2, 3, 1, 'Local registration number'),
    (3, 3, 2, 'Files sales tax'), (4, 3, 3, 'Section label'), (5, 6, 2, 'Food for consumer'), (6, 6, 1, 'Branch code');
INSERT INTO "StateSettingList" VALUES (1, 3, 'Yes'), (2, 3, 'No'), (3, 5, 'Yes'), (4, 5, 'No'), (5, 5, 'Sometimes');

INSERT INTO "DeductionCategories" VALUES (1, 'Resale', true, 1), (2, 'Interstate', false, 2), (3, 'Government', false, 3),
    (4, 'Exempt organization', false, 4), (5, 'Manufacturing', false, NULL);
INSERT INTO "StateDeductionCategories" VALUES (3, 1), (3, 2), (3, 3), (6, 1), (6, 4), (6, 5);

INSERT INTO "ImportTypes" VALUES (4, 'Separate Tax with GeoCode/Location Code', 1, 2, false, 2), (8, 'Combined Tax with GeoCode/Location Code', 1, 1, false, 1);
INSERT INTO "ImportFields" VALUES
    (45, 4, 'Company Code', 0, 1, 0, 15, 0),
    (46, 4, 'Division Code', 0, 1, 0, 15, 0),
    (47, 4, 'Department Code', 0, 1, 0, 15, 0),
    (48, 4, 'Location Code', 0, 1, 0, 15, 0),
    (49, 4, 'GeoCode', 0, 1, 0, 9, 0),
    (50, 4, 'Tax Category Code', 0, 1, 0, 5, 0),
    (51, 4, 'Gross', 0, 2, 0, 15, 0),
    (52, 4, 'Exempt Amount State 1', 0, 2, 0, 15, 0),
    (53, 4, 'Exempt Code State 1', 0, 1, 0, 1, 0),
    (54, 4, 'Exempt Amount County 1', 0, 2, 0, 15, 0),
    (55, 4, 'Exempt Code County 1', 0, 1, 0, 1, 0),
    (56, 4, 'Exempt Amount City 1', 0, 2, 0, 15, 0),
    (57, 4, 'Exempt Code City 1', 0, 1, 0, 1, 0),
    (58, 4, 'Exempt Amount District 1', 0, 2, 0, 15, 0),
    (59, 4, 'Exempt Code District 1', 0, 1, 0, 1, 0),
    (60, 4, 'Non-Taxable Amount State 1', 0, 2, 0, 15, 0),
    (61, 4, 'Non-Taxable Code State 1', 0, 1, 0, 1, 0),
    (62, 4, 'Non-Taxable Amount County 1', 0, 2, 0, 15, 0),
    (63, 4, 'Non-Taxable Code County 1', 0, 1, 0, 1, 0),
    (64, 4, 'Non-Taxable Amount City 1', 0, 2, 0, 15, 0),
    (65, 4, 'Non-Taxable Code City 1', 0, 1, 0, 1, 0),
    (66, 4, 'Non-Taxable Amount District 1', 0, 2, 0, 15, 0),
    (67, 4, 'Non-Taxable Code District 1', 0, 1, 0, 1, 0),
    (68, 4, 'Taxable State', 0, 2, 0, 15, 0),
    (69, 4, 'Taxable County', 0, 2, 0, 15, 0),
    (70, 4, 'Taxable City', 0, 2, 0, 15, 0),
    (71, 4, 'Taxable District', 0, 2, 0, 15, 0),
    (72, 4, 'Tax State', 0, 2, 0, 15, 0),
    (73, 4, 'Tax County', 0, 2, 0, 15, 0),
    (74, 4, 'Tax City', 0, 2, 0, 15, 0),
    (75, 4, 'Tax District', 0, 2, 0, 15, 0),
    (76, 4, 'Exempt Amount State 2', 0, 2, 0, 15, 0),
    (77, 4, 'Exempt Code State 2', 0, 1, 0, 1, 0),
    (78, 4, 'Exempt Amount County 2', 0, 2, 0, 15, 0),
    (79, 4, 'Exempt Code County 2', 0, 1, 0, 1, 0),
    (80, 4, 'Exempt Amount City 2', 0, 2, 0, 15, 0),
    (81, 4, 'Exempt Code City 2', 0, 1, 0, 1, 0),
    (82, 4, 'Exempt Amount District 2', 0, 2, 0, 15, 0),
    (83, 4, 'Exempt Code District 2', 0, 1, 0, 1, 0),
    (84, 4, 'Non-Taxable Amount State 2', 0, 2, 0, 15, 0),
    (85, 4, 'Non-Taxable Code State 2', 0, 1, 0, 1, 0),
    (86, 4, 'Non-Taxable Amount County 2', 0, 2, 0, 15, 0),
    (87, 4, 'Non-Taxable Code County 2', 0, 1, 0, 1, 0),
    (88, 4, 'Non-Taxable Amount City 2', 0, 2, 0, 15, 0),
    (89, 4, 'Non-Taxable Code City 2', 0, 1, 0, 1, 0),
    (90, 4, 'Non-Taxable Amount District 2', 0, 2, 0, 15, 0),
    (91, 4, 'Non-Taxable Code District 2', 0, 1, 0, 1, 0),
    (584, 8, 'Company Code', 0, 1, 0, 15, 0),
    (585, 8, 'Division Code', 0, 1, 0, 15, 0),
    (586, 8, 'Department Code', 0, 1, 0, 15, 0),
    (587, 8, 'Location Code', 0, 1, 0, 15, 0),
    (588, 8, 'GeoCode', 0, 1, 0, 9, 0),
    (589, 8, 'Tax Category Code', 0, 1, 0, 5, 0),
    (590, 8, 'Gross', 0, 2, 0, 15, 0),
    (591, 8, 'Exempt Amount 1', 0, 2, 0, 15, 0),
    (592, 8, 'Exempt Code 1', 0, 1, 0, 1, 0),
    (593, 8, 'Non-Taxable Amount 1', 0, 2, 0, 15, 0),
    (594, 8, 'Non-Taxable Code 1', 0, 1, 0, 1, 0),
    (596, 8, 'Taxable', 0, 2, 0, 15, 0),
    (597, 8, 'Tax', 0, 2, 0, 15, 0),
    (598, 8, 'Exempt Amount 2', 0, 2, 0, 15, 0),
    (599, 8, 'Exempt Code 2', 0, 1, 0, 1, 0),
    (600, 8, 'Non-Taxable Amount 2', 0, 2, 0, 15, 0),
    (601, 8, 'Non-Taxable Code 2', 0, 1, 0, 1, 0);
