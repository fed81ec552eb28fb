// Does the desktop program's part: creates GoogleServices, shows the sign-in page through the
// callback and prints what the library reads.
// Usage: example | example open ID | example logout
using System;
using System.Linq;
using System.Threading.Tasks;
using FTM.Shared;
using Google.Apis.PeopleService.v1.Data;
using GoogleContacts;
using MyFamily.Shared.Contacts;

public static class Program
{
    /// <summary>
    /// Chooses a mode from the arguments. Exactly "open ID" only hands the ID to
    /// OpenContactsDefaultApp. Exactly "logout" only logs out and prints the resulting state. Any
    /// other arguments, including none, run the sign-in and listing below.
    /// </summary>
    public static async Task Main(string[] args)
    {
        var google = new GoogleServices();
        if (args.Length == 2 && args[0] == "open")
        {
            google.OpenContactsDefaultApp(args[1]);
            return;
        }
        if (args.Length == 1 && args[0] == "logout")
        {
            await google.Logout();
            Console.WriteLine("IsLoggedIn: " + google.IsLoggedIn);
            return;
        }

        bool scopesRefused = false;
        // The first callback opens, in the browser, the address that getRequestUrl builds from
        // 4501. It returns whatever line the user pastes, which is null once console input has
        // ended.
        await google.LoginUserCheckAsync((getRequestUrl, redirectUri) =>
        {
            Utils.OpenUrlInBrowser(getRequestUrl(4501).AbsoluteUri);
            Console.WriteLine("Paste the address the browser ends on:");
            return Console.ReadLine();
        }, () =>
        {
            scopesRefused = true;
            Console.WriteLine("All three permissions are needed: contacts, other contacts and e-mail address.");
        });
        // The refusal callback only sets this flag, so the check has to come after the awaited
        // sign-in; when it ran, nothing is read or printed.
        if (scopesRefused)
            return;

        Console.WriteLine("IsLoggedIn: " + google.IsLoggedIn);
        Console.WriteLine("E-mail: " + await google.GetLoggedInUserEmail());
        // The list mixes contacts and groups, so each item is printed by its kind, and an item of
        // any other kind is skipped silently.
        foreach (var item in await google.Contacts.GetContactsAsync())
        {
            if (item is IContact contact)
            {
                Console.WriteLine($"Contact {contact.ProviderID}: {contact.Name.DisplayName}");
                Console.WriteLine("  E-mails: " + string.Join(", ", contact.EmailAddresses.Select(e => e.Address)));
                // A contact without a birthday prints an empty field, because the null-conditional
                // call yields null.
                Console.WriteLine("  Birthday: " + contact.Birthday?.ToString("yyyy-MM-dd"));
                Console.WriteLine("  Phones: " + string.Join(", ", contact.Phones));
                // Photo is typed as object, so only a People API Photo gives a URL; any other
                // value, or null, prints nothing.
                Console.WriteLine("  Photo: " + (contact.Photo as Photo)?.Url);
                Console.WriteLine("  Groups: " + string.Join(", ", contact.Memberships.Select(g => g.Name)));
            }
            else if (item is IContactGroup group)
            {
                Console.WriteLine($"Group {group.ProviderID}: {group.Name}");
                Console.WriteLine("  Members: " + string.Join(", ", group.GroupContacts.Select(c => c.ProviderID)));
            }
        }
    }
}
