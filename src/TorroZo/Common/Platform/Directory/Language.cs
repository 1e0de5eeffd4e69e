namespace TorroZo.Common.Platform.Directory;

/// <summary>A language with its ISO 639 codes.</summary>
public class Language : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string Alpha2 { get; set; } = string.Empty;

    public string Alpha3B { get; set; } = string.Empty;

    public string Alpha3T { get; set; } = string.Empty;
}

/// <summary>Languages.</summary>
public class LanguageCollection : List<Language>
{
}

/// <summary>One page (from 0) of languages in the order of <see cref="DirectoryQuery.Sort"/>.</summary>
public class LanguageQuery : DirectoryQuery
{
}
