namespace TorroZo.Common.Platform.Directory;

/// <summary>A country with its ISO 3166 codes.</summary>
public class Country : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string TwoLetterIsoCode { get; set; } = string.Empty;

    public string ThreeLetterIsoCode { get; set; } = string.Empty;
}

/// <summary>Countries.</summary>
public class CountryCollection : List<Country>
{
}

/// <summary>One page (from 0) of countries in the order of <see cref="Sort"/> ("name asc", "name desc").</summary>
public class CountryQuery : DirectoryQuery
{
}
