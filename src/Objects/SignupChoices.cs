using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SeldeRo.Objects
{
    /// <summary>
    /// The sign-up form's gender choices; Initial is what the service stores.
    /// </summary>
    public class Gender
    {
        public static readonly List<Gender> GenderList = new List<Gender>
        {
            new Gender("Female", "F"),
            new Gender("Male", "M"),
            new Gender("Other", "O"),
        };

        public Gender(string name, string initial)
        {
            Name = name;
            Initial = initial;
        }

        public string Name { get; }
        public string Initial { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The sign-up form's countries, read from the "Countries" resource (one "CODE;Name" a line).
    /// </summary>
    public class Country
    {
        public static readonly List<Country> CountryList = Properties.Resources.Countries
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(';'))
            .Select(parts => new Country(parts[0].Trim(), parts[1].Trim()))
            .ToList();

        public Country(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; }
        public string Name { get; }

        /// <summary>
        /// The entry for the machine's region, or null when the list does not hold it.
        /// </summary>
        public static Country CurrentCountry =>
            CountryList.FirstOrDefault(c => c.Code == RegionInfo.CurrentRegion.TwoLetterISORegionName);

        public override string ToString() => Name;
    }

    /// <summary>
    /// The sign-up form's birth years, newest first, as four-digit strings.
    /// </summary>
    public class Born
    {
        public static readonly List<Born> YearList = Enumerable.Range(1900, DateTime.Now.Year - 1900 + 1)
            .Reverse()
            .Select(year => new Born(year.ToString()))
            .ToList();

        public Born(string year)
        {
            Year = year;
        }

        public string Year { get; }

        public override string ToString() => Year;
    }
}
