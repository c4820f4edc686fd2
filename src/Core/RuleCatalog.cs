/*
 * Builds the fixed catalog of 20 detection rules, each with an identifier, a localized name and
 * description, a severity and the names of the settings it reads. All creates every entry through
 * the helper R. R hands the paired Romanian and English texts to Localizer.T and turns the
 * severity enum into a lower-case string, so callers receive RuleInfo objects with string fields
 * only. No state is kept between calls: each call to All builds a fresh list.
 */
using System.Collections.Generic;
using SecurityNotifications.Localization;

namespace SecurityNotifications.Core
{
    /// <summary>
    /// The class is static and stateless, and the catalog exists only in the body of All, so adding
    /// a rule means adding one more call to R there.
    /// </summary>
    public static class RuleCatalog
    {
        /// <summary>
        /// Returns a new list on every call, so a caller may sort or change it without affecting
        /// other callers. Names and descriptions go through Localizer.T each time All runs rather
        /// than being cached.
        /// </summary>
        public static List<RuleInfo> All()
        {
            // Entries are added in order from R1 to R20, and callers see them in that insertion
            // order.
            var list = new List<RuleInfo>();
            // The arguments after the severity are setting names, not values; here R1 lists the
            // failure count first and the window length second.
            list.Add(R("R1", "Forță brută", "Brute force",
                "Multe parole greșite de la același IP într-o fereastră scurtă.",
                "Many wrong passwords from the same IP in a short window.",
                Severity.High, "BruteForceFailures", "BruteForceWindowMinutes"));
            list.Add(R("R2", "Conturi încercate pe rând", "Password spraying",
                "Mai multe conturi diferite încercate de la același IP.",
                "Several different accounts tried from the same IP.",
                Severity.High, "SprayingAccounts", "SprayingWindowMinutes"));
            // Only one setting name follows the severity, so this rule's Settings array holds a
            // single entry.
            list.Add(R("R3", "Conectare după eșecuri", "Sign-in after failures",
                "Conectare reușită după multe parole greșite: parola poate fi ghicită.",
                "Successful sign-in after many wrong passwords: the password may have been guessed.",
                Severity.Critical, "SuccessAfterFailures"));
            // No setting names follow the severity, so the params array reaches R as an empty
            // array rather than null.
            list.Add(R("R4", "Cont blocat", "Account locked",
                "Serverul a blocat un cont după prea multe încercări.",
                "The server locked an account after too many attempts.", Severity.Medium));
            list.Add(R("R5", "Țară nouă / călătorie imposibilă", "New country / impossible travel",
                "Conectare dintr-o țară nouă pentru cont sau din două locuri prea depărtate în prea puțin timp.",
                "Sign-in from a new country for the account, or from two places too far apart in too little time.",
                Severity.High, "NewCountryDays", "ImpossibleTravelKmh"));
            list.Add(R("R6", "Administrator: dispozitiv, rețea, oră", "Administrator: device, network, hour",
                "Administrator conectat de pe un dispozitiv nou, dintr-o rețea nouă sau la o oră neobișnuită.",
                "Administrator signed in from a new device, a new network or at an unusual hour.",
                Severity.High, "AdminHoursFrom", "AdminHoursTo"));
            list.Add(R("R7", "Tor / IP-uri rău famate", "Tor / bad IPs",
                "Conectare de la o ieșire Tor sau dintr-o rețea Spamhaus DROP.",
                "Sign-in from a Tor exit or a Spamhaus DROP network.", Severity.High, "UseThreatLists"));
            list.Add(R("R8", "Administrator nou / drepturi sensibile", "New administrator / sensitive rights",
                "Cont creat ca administrator, drepturi ridicate la administrator sau drepturi sensibile acordate.",
                "Account created as administrator, rights raised to administrator or sensitive rights granted.",
                Severity.Critical));
            list.Add(R("R9", "Parolă schimbată / cont șters", "Password changed / account deleted",
                "Parola unui cont a fost schimbată (administrator: ridicată) sau un cont a fost șters.",
                "An account's password was changed (administrator: high) or an account was deleted.",
                Severity.Medium));
            list.Add(R("R10", "Chei API", "API keys",
                "O cheie API (acces complet fără parolă) a fost creată sau ștearsă.",
                "An API key (full access without a password) was created or deleted.", Severity.High));
            list.Add(R("R11", "Plugin-uri", "Plugins",
                "Plugin instalat, actualizat, dezinstalat sau copiat în folder în afara catalogului.",
                "Plugin installed, updated, uninstalled or copied into the folder outside the catalog.",
                Severity.High));
            list.Add(R("R12", "Setări de securitate", "Security settings",
                "Acces de la distanță, HTTPS, certificat, porturi, UPnP, rețele locale, filtre IP, antete de proxy.",
                "Remote access, HTTPS, certificate, ports, UPnP, local networks, IP filters, proxy headers.",
                Severity.High));
            list.Add(R("R13", "Ștergere în masă", "Mass deletion",
                "Multe fișiere șterse din bibliotecă într-un timp scurt.",
                "Many files deleted from the library in a short time.",
                Severity.Critical, "MassDeletionItems", "MassDeletionWindowMinutes"));
            list.Add(R("R14", "Cont partajat", "Shared account",
                "Același cont folosit de la prea multe IP-uri publice în 24 de ore.",
                "The same account used from too many public IPs in 24 hours.",
                Severity.Medium, "SharedAccountIps"));
            list.Add(R("R15", "Scanări și exploatare", "Scans and exploits",
                "Cereri spre căi de exploatare cunoscute (/.env, wp-login, traversare) sau multe erori 401/403/404 de la un IP.",
                "Requests for known exploit paths (/.env, wp-login, traversal) or many 401/403/404 errors from one IP.",
                Severity.High, "ProbeErrors", "ProbeWindowMinutes"));
            list.Add(R("R16", "Server neactualizat", "Outdated server",
                "Versiunea serverului are vulnerabilități publicate, reparate într-o versiune mai nouă.",
                "The server version has published vulnerabilities fixed in a newer version.", Severity.High));
            list.Add(R("R17", "Sesiune a unui cont dezactivat", "Session of a disabled account",
                "Un cont dezactivat are încă o sesiune activă.", "A disabled account still has an active session.",
                Severity.High));
            list.Add(R("R18", "Indicatori de backdoor", "Backdoor indicators",
                "Fișierele cunoscute din atacul asupra serverelor Emby din mai 2023 în folderul de plugin-uri.",
                "The known files of the May 2023 attack on Emby servers in the plugin folder.",
                Severity.Critical));
            list.Add(R("R19", "Antete de proxy falsificate", "Spoofed proxy headers",
                "X-Forwarded-For / X-Real-IP pe cereri care nu vin prin proxy: încercare de a părea în rețeaua locală.",
                "X-Forwarded-For / X-Real-IP on requests that do not come through a proxy: an attempt to look local.",
                Severity.High, "BehindOwnProxy"));
            list.Add(R("R20", "„Am uitat parola”", "“Forgot password”",
                "Resetarea parolei a fost cerută sau folosită.", "A password reset was requested or used.",
                Severity.High));
            // The list itself is returned, not a read-only view, so callers can add or remove
            // entries in their copy.
            return list;
        }

        /// <summary>
        /// Each text pair goes to Localizer.T as Romanian first and English second, so the ro/en
        /// and roText/enText arguments must keep that order or the wrong language would be shown.
        /// </summary>
        private static RuleInfo R(string id, string ro, string en, string roText, string enText,
            Severity severity, params string[] settings)
        {
            // Severity is stored as text: Severity.Critical becomes "Critical" through ToString
            // and then "critical", and ToLowerInvariant gives the same result under any current
            // culture. The settings array is stored as received, without a copy.
            return new RuleInfo
            {
                Id = id,
                Name = Localizer.T(ro, en),
                Description = Localizer.T(roText, enText),
                Severity = severity.ToString().ToLowerInvariant(),
                Settings = settings
            };
        }

        /// <summary>
        /// This is a plain data holder for one catalog entry, and every property starts with an
        /// empty, non-null value.
        /// </summary>
        public sealed class RuleInfo
        {
            /// <summary>
            /// Ids in this catalog run from R1 to R20 and are distinct, but nothing in the type or
            /// in R enforces that uniqueness.
            /// </summary>
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string Severity { get; set; } = string.Empty;
            /// <summary>
            /// Array.Empty returns a shared empty array, so the default costs no allocation; R
            /// always replaces it with its params array.
            /// </summary>
            public string[] Settings { get; set; } = System.Array.Empty<string>();
        }
    }
}
