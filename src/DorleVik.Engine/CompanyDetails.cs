/*
 * Plain data holders with no behaviour of their own. CompanyDetails gathers one company summary
 * with lists of its locations, returns, divisions and departments. Each object and list property
 * starts as an empty instance and each string as "", so a newly built object can be read without
 * null checks until a caller assigns null.
 */
using System.Collections.Generic;

namespace DorleVik.Engine
{
    public class CompanyDetails
    {
        /// <summary>
        /// Starts as an empty summary whose CmpID is 0, not as null.
        /// </summary>
        public CompanySummary Company { get; set; } = new();
        /// <summary>
        /// Each list starts empty, so a company with no rows still reads as zero entries.
        /// </summary>
        public List<LocationSummary> Locations { get; set; } = new();
        public List<ReturnSummary> Returns { get; set; } = new();
        public List<DivisionSummary> Divisions { get; set; } = new();
        public List<DepartmentSummary> Departments { get; set; } = new();
    }

    public class ReturnSummary
    {
        public int RetID { get; set; }
        public string ReturnName { get; set; } = "";
        public short GeoState { get; set; }
        public short FilingFreq { get; set; }
        public int DueDay { get; set; }
    }

    public class CompanySummary
    {
        public int CmpID { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string Zip { get; set; } = "";
    }

    public class LocationSummary
    {
        public int LocID { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string County { get; set; } = "";
        public string Zip { get; set; } = "";
        public short GeoState { get; set; }
        /// <summary>
        /// GeoState, GeoCounty and GeoCity default to 0 and InCity to false when not set.
        /// </summary>
        public short GeoCounty { get; set; }
        public short GeoCity { get; set; }
        public bool InCity { get; set; }
    }

    public class DivisionSummary
    {
        public int DivID { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class DepartmentSummary
    {
        public int DeptID { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>MatchedOn tells whether the company was found by "code" or by "name".</summary>
    public class CompanyMatch
    {
        public int CmpID { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Stays "" until set, which matches neither "code" nor "name".
        /// </summary>
        public string MatchedOn { get; set; } = "";
    }
}
