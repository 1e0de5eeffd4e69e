namespace TorroZo.Common.Platform.Accounts;

/// <summary>Contacts found by a <see cref="ContactQuery"/>.</summary>
public class ContactCollection : List<Contact>
{
}
