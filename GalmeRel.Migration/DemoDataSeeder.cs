/*
 * Fills the database with a small, internally consistent demo data set through raw SQL on an open
 * SQLite connection. SeedDemoData runs the steps in a fixed order because later inserts point at
 * fixed IDs created earlier. Invoices reference companies and address-book entries, invoice lines
 * and payments reference invoices, and stock movements reference products and issued invoices.
 * Each step sends one command, sometimes holding several INSERT statements, and reports progress
 * on the console. Amounts are chosen so that net, VAT and gross values agree across invoice
 * headers, lines and payments.
 */
using Microsoft.Data.Sqlite;
using BCrypt.Net;

namespace GalmeRel.Migration;

public static class DemoDataSeeder
{
    /// <summary>
    /// The connection must already be open and its tables must exist. Running SeedInvoices before
    /// SeedCompanies or SeedAddressBook, or SeedWarehouseMovements before SeedProducts or
    /// SeedInvoices, would insert references to rows that do not exist yet.
    /// </summary>
    public static void SeedDemoData(SqliteConnection conn)
    {
        Console.WriteLine("=== Generování demo dat ===");
        SeedCompanies(conn);
        SeedAddressBook(conn);
        SeedProducts(conn);
        SeedInvoices(conn);
        SeedSettings(conn);
        SeedReceivedInvoices(conn);
        SeedWarehouseMovements(conn);
        SeedDemoUser(conn);
        Console.WriteLine("=== Demo data vygenerována ===");
    }

    /// <summary>
    /// Inserts three issuing companies with IDs 1 to 3, which both invoice steps use as
    /// FirmaInfoId. Their FakturaPred values DC, ES and MP match the prefixes of their invoice
    /// numbers. Only company 1 has a DIC and an IBAN, and it is also the only one whose invoices
    /// later carry non-zero VAT.
    /// </summary>
    private static void SeedCompanies(SqliteConnection conn)
    {
        Console.Write("  Firmy ... ");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO FirmaInfo (""ID-FirmaInfo"", Nazev, Provozovna, Ulice, Mesto, Psc, Ico, Dic,
                Telefon, Email, Web, Banka, Ucet, KodBanky, Iban,
                FakturaPred, FakturaCislo, FakturaPo, SubjektTyp, DphStatus, ZpusobUcetnictvi, ObratProDph)
            VALUES
            (1, 'DigiCraft s.r.o.', NULL, 'Technologická 42', 'Brno', '60200', '28765432', 'CZ28765432',
             '541234567', 'info@digicraft.example', 'www.digicraft.example', 'Fio banka', '2901234567', '2010', 'CZ6520100000002901234567',
             'DC', 1, '', 1, 1, 1, 0),
            (2, 'Eva Svobodová', NULL, 'Lipová 7', 'Olomouc', '77900', '87654321', NULL,
             '602345678', 'eva@svobodova-ucetnictvi.example', NULL, 'ČSOB', '234567890', '0300', NULL,
             'ES', 1, '', 0, 0, 0, 0),
            (3, 'Martin Procházka', NULL, 'Zahradní 15', 'Plzeň', '30100', NULL, NULL,
             '776543210', 'martin.prochazka@mail.example', NULL, 'Komerční banka', '345678901', '0100', NULL,
             'MP', 1, '', 8, 0, 0, 0);
        ";
        cmd.ExecuteNonQuery();
        Console.WriteLine("3 firmy");
    }

    /// <summary>
    /// Inserts ten address-book entries with IDs 1 to 10. Issued and received invoices both use
    /// these IDs as KodAdresare, so the same entry can appear on either side. Entries without a DIC
    /// store NULL.
    /// </summary>
    private static void SeedAddressBook(SqliteConnection conn)
    {
        Console.Write("  Adresář ... ");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO Adresar (""ID-Adresare"", Nazev, Adresa, Mesto, Psc, Ico, Dic, Telefon, Email) VALUES
            (1, 'CloudNet Solutions a.s.', 'Pražská 120', 'Praha 5', '15000', '45678901', 'CZ45678901', '221345678', 'objednavky@cloudnet.example'),
            (2, 'GreenGarden s.r.o.', 'Botanická 8', 'Brno', '60200', '56789012', 'CZ56789012', '543216789', 'fakturace@greengarden.example'),
            (3, 'Restaurace U Zlaté husy', 'Masarykovo nám. 5', 'Olomouc', '77900', '67890123', NULL, '585123456', 'husa@zlatahusa.example'),
            (4, 'Fitness Studio Alfa', 'Sportovní 22', 'Plzeň', '30100', '78901234', NULL, '377654321', 'info@alfa-fitness.example'),
            (5, 'Advokátní kancelář Novotný', 'Česká 15', 'Brno', '60200', '89012345', 'CZ89012345', '542987654', 'novotny@ak-novotny.example'),
            (6, 'Petr Dvořák — grafik', 'Koliště 47', 'Brno', '60200', '90123456', NULL, '608765432', 'petr@dvorak-design.example'),
            (7, 'AutoServis Koutný', 'Průmyslová 3', 'Olomouc', '77900', '01234567', NULL, '585567890', 'servis@koutny.example'),
            (8, 'Květinářství Rosa', 'Náměstí Míru 12', 'Plzeň', '30100', '12345670', NULL, '377111222', 'objednavky@rosa-kvetiny.example'),
            (9, 'BytPerfekt s.r.o.', 'Stavební 55', 'Praha 4', '14000', '23456701', 'CZ23456701', '234567890', 'info@bytperfekt.example'),
            (10, 'Jazyková škola Polyglot', 'Školní 9', 'Brno', '60200', '34567012', NULL, '541222333', 'info@polyglot-skola.example');
        ";
        cmd.ExecuteNonQuery();
        Console.WriteLine("10 odběratelů");
    }

    /// <summary>
    /// Sends two INSERT statements in one command, with categories first because every product's
    /// KategorieId points at them. CenaSDph equals CenaBezDph plus DphPr percent, for example 99 ×
    /// 1.21 = 119.79 and 1890 × 1.21 = 2286.90. Only products 6 to 8 carry a stock quantity and a
    /// minimum; the others have 0 in both.
    /// </summary>
    private static void SeedProducts(SqliteConnection conn)
    {
        Console.Write("  Produkty ... ");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO Kategorie (Id, Nazev, Popis) VALUES
            (1, 'Webové služby', 'Tvorba a správa webových stránek'),
            (2, 'Účetní služby', 'Vedení účetnictví a daňové poradenství'),
            (3, 'Kancelářské potřeby', 'Papír, tonery, drobný materiál');

            INSERT INTO Produkty (Id, Nazev, Popis, Kod, KategorieId, MjTyp, CenaBezDph, DphPr, CenaSDph, NakupniCena, SkladoveMnozstvi, MinimalniMnozstvi, Typ, IsActive) VALUES
            (1, 'Tvorba webové prezentace', 'Návrh a realizace firemního webu', 'WEB-001', 1, 'ks', 25000, 21, 30250, 10000, 0, 0, 1, 1),
            (2, 'Měsíční správa webu', 'Aktualizace obsahu, zálohy, monitoring', 'WEB-002', 1, 'měs', 3500, 21, 4235, 1500, 0, 0, 1, 1),
            (3, 'SEO optimalizace', 'Měsíční SEO balíček', 'WEB-003', 1, 'měs', 6000, 21, 7260, 2500, 0, 0, 1, 1),
            (4, 'Vedení daňové evidence', 'Měsíční zpracování DE', 'UCT-001', 2, 'měs', 4000, 21, 4840, 2000, 0, 0, 1, 1),
            (5, 'Přiznání k DPH', 'Zpracování čtvrtletního přiznání', 'UCT-002', 2, 'ks', 1500, 21, 1815, 600, 0, 0, 1, 1),
            (6, 'Kancelářský papír A4', '500 listů, 80g', 'KAN-001', 3, 'bal', 99, 21, 119.79, 55, 500, 50, 0, 1),
            (7, 'Toner HP 26A', 'Originální toner', 'KAN-002', 3, 'ks', 1890, 21, 2286.90, 1200, 25, 5, 0, 1),
            (8, 'Obálky C5', 'Balení 50ks s okénkem', 'KAN-003', 3, 'bal', 45, 21, 54.45, 22, 300, 30, 0, 1);
        ";
        cmd.ExecuteNonQuery();
        Console.WriteLine("3 kategorie + 8 produktů");
    }

    /// <summary>
    /// Inserts issued invoices, their lines and their payments in one command. Each header's totals
    /// equal the sum of its lines. Invoice 3 has two lines: 6000 + 3500 = 9500 net and 1260 + 735 =
    /// 1995 VAT, giving 11495. Invoices of companies 2 and 3 have zero VAT and a NULL DatumUZDP,
    /// and VariabilniSymbol repeats the invoice number.
    /// </summary>
    private static void SeedInvoices(SqliteConnection conn)
    {
        Console.Write("  Faktury ... ");
        using var cmd = conn.CreateCommand();
        // Lines link to their invoice through the last column, "ID-Sklad1"; the first column is
        // the line's own ID. The line with ID 9 shows quantity times unit price: 10 × 500 = 5000.
        // Payments exist only for invoices whose Stav is Zaplaceno (1, 2, 5, 6 and 9). Each
        // payment equals that invoice's CenaCelSDph, and its ID is left to the database.
        cmd.CommandText = @"
            -- DigiCraft s.r.o. (FirmaInfoId=1, plátce DPH)
            INSERT INTO FakturyVydane (""ID-FV"", CisloFaktury, DatumVydani, DatumUZDP, DatumSplatnosti, UctujeFy, FirmaInfoId, KodAdresare,
                CenaCelBezDph, CenaCelDph, CenaCelSDph, Stav, Platba, MenaKod, VariabilniSymbol, Text) VALUES
            (1, 'DC0001', '2026-01-15', '2026-01-15', '2026-01-29', 'DigiCraft s.r.o.', 1, 1,
                25000, 5250, 30250, 'Zaplaceno', 'Prevodem', 'CZK', 'DC0001', 'Tvorba webové prezentace pro CloudNet Solutions'),
            (2, 'DC0002', '2026-02-01', '2026-02-01', '2026-02-15', 'DigiCraft s.r.o.', 1, 2,
                3500, 735, 4235, 'Zaplaceno', 'Prevodem', 'CZK', 'DC0002', 'Správa webu — únor 2026'),
            (3, 'DC0003', '2026-02-10', '2026-02-10', '2026-02-24', 'DigiCraft s.r.o.', 1, 5,
                9500, 1995, 11495, 'Nezaplaceno', 'Prevodem', 'CZK', 'DC0003', 'SEO + správa webu — únor 2026'),
            (4, 'DC0004', '2026-03-01', '2026-03-01', '2026-03-15', 'DigiCraft s.r.o.', 1, 1,
                3500, 735, 4235, 'Nezaplaceno', 'Prevodem', 'CZK', 'DC0004', 'Správa webu — březen 2026'),

            -- Eva Svobodová (FirmaInfoId=2, OSVČ neplátce DPH)
            (5, 'ES0001', '2026-01-31', NULL, '2026-02-14', 'Eva Svobodová', 2, 3,
                4000, 0, 4000, 'Zaplaceno', 'Prevodem', 'CZK', 'ES0001', 'Vedení daňové evidence — leden 2026'),
            (6, 'ES0002', '2026-02-28', NULL, '2026-03-14', 'Eva Svobodová', 2, 3,
                4000, 0, 4000, 'Zaplaceno', 'Prevodem', 'CZK', 'ES0002', 'Vedení daňové evidence — únor 2026'),
            (7, 'ES0003', '2026-02-28', NULL, '2026-03-14', 'Eva Svobodová', 2, 7,
                1500, 0, 1500, 'Nezaplaceno', 'Prevodem', 'CZK', 'ES0003', 'Přiznání k DPH — Q1 2026'),

            -- Martin Procházka (FirmaInfoId=3, občan)
            (8, 'MP0001', '2026-03-10', NULL, '2026-03-24', 'Martin Procházka', 3, 4,
                5000, 0, 5000, 'Nezaplaceno', 'Hotove', 'CZK', 'MP0001', 'Osobní trénink — březen 2026'),
            (9, 'MP0002', '2026-03-15', NULL, '2026-03-29', 'Martin Procházka', 3, 8,
                1200, 0, 1200, 'Zaplaceno', 'Hotove', 'CZK', 'MP0002', 'Květiny na oslavu');

            -- Položky faktur
            INSERT INTO SkladZbozi (""ID-Sklad"", NazevZbozi, MJtyp, MJmnozstvi, MJcenaBez, DPHpr, MJcenaDPH, MJcenaS, CelkemBez, CelkemDPH, CelkemS, ""ID-Sklad1"") VALUES
            (1, 'Tvorba webové prezentace', 'ks', 1, 25000, 21, 5250, 30250, 25000, 5250, 30250, 1),
            (2, 'Měsíční správa webu', 'měs', 1, 3500, 21, 735, 4235, 3500, 735, 4235, 2),
            (3, 'SEO optimalizace', 'měs', 1, 6000, 21, 1260, 7260, 6000, 1260, 7260, 3),
            (4, 'Správa webu', 'měs', 1, 3500, 21, 735, 4235, 3500, 735, 4235, 3),
            (5, 'Měsíční správa webu', 'měs', 1, 3500, 21, 735, 4235, 3500, 735, 4235, 4),
            (6, 'Vedení daňové evidence', 'měs', 1, 4000, 0, 0, 4000, 4000, 0, 4000, 5),
            (7, 'Vedení daňové evidence', 'měs', 1, 4000, 0, 0, 4000, 4000, 0, 4000, 6),
            (8, 'Přiznání k DPH', 'ks', 1, 1500, 0, 0, 1500, 1500, 0, 1500, 7),
            (9, 'Osobní trénink 10×', 'ks', 10, 500, 0, 0, 500, 5000, 0, 5000, 8),
            (10, 'Kytice růží', 'ks', 2, 600, 0, 0, 600, 1200, 0, 1200, 9);

            -- Platby
            INSERT INTO FakturyVydanePlatby (FakturaVydanaId, Zaplaceno, DatumZaplaceni, Poznamka) VALUES
            (1, 30250, '2026-01-28', 'Úhrada převodem'),
            (2, 4235, '2026-02-14', 'Úhrada převodem'),
            (5, 4000, '2026-02-10', 'Převodem'),
            (6, 4000, '2026-03-10', 'Převodem'),
            (9, 1200, '2026-03-15', 'Hotově');
        ";
        cmd.ExecuteNonQuery();
        Console.WriteLine("9 faktur + 10 položek + 5 plateb");
    }

    /// <summary>
    /// Inserts nothing and only writes a console line, so this class creates no settings or
    /// VAT-rate rows.
    /// </summary>
    private static void SeedSettings(SqliteConnection conn)
    {
        Console.WriteLine("  Nastavení + DPH ... seedováno přes EF Core HasData");
    }

    /// <summary>
    /// Inserts received invoices for companies 1 and 2, with their lines and payments, under the
    /// same totals rule as issued invoices. Invoice 2 sums 40 × 500 = 20000 and 25000 to give 45000
    /// net, 4200 + 5250 = 9450 VAT and 54450 gross. Lines point at their invoice through
    /// FakturaPrijataId. Payments exist only for the paid invoices 1, 2 and 4, and they carry
    /// explicit IDs.
    /// </summary>
    private static void SeedReceivedInvoices(SqliteConnection conn)
    {
        Console.Write("  Přijaté faktury ... ");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            -- Přijaté faktury pro DigiCraft s.r.o. (FirmaInfoId=1)
            INSERT INTO FakturyPrijate (""ID-FP"", CisloFaktury, DatumVydani, DatumUzdp, DatumSplatnosti,
                UctujeFy, FirmaInfoId, KodAdresare,
                CenaCelBezDph, CenaCelDph, CenaCelSDph, Stav, Platba, MenaKod, VariabilniSymbol, Text) VALUES
            (1, 'FP-2026001', '2026-01-20', '2026-01-20', '2026-02-03',
                'DigiCraft s.r.o.', 1, 6,
                8000, 1680, 9680, 'Zaplaceno', 'Prevodem', 'CZK', 'FP2026001', 'Grafický návrh loga a vizuální identity'),
            (2, 'FP-2026002', '2026-02-05', '2026-02-05', '2026-02-19',
                'DigiCraft s.r.o.', 1, 9,
                45000, 9450, 54450, 'Zaplaceno', 'Prevodem', 'CZK', 'FP2026002', 'Rekonstrukce kanceláře — 1. etapa'),
            (3, 'FP-2026003', '2026-03-01', '2026-03-01', '2026-03-15',
                'DigiCraft s.r.o.', 1, 10,
                12000, 2520, 14520, 'Nezaplaceno', 'Prevodem', 'CZK', 'FP2026003', 'Kurzy angličtiny pro tým — Q1 2026'),

            -- Přijaté faktury pro Evu Svobodovou (FirmaInfoId=2)
            (4, 'FP-ES001', '2026-01-10', NULL, '2026-01-24',
                'Eva Svobodová', 2, 5,
                3500, 0, 3500, 'Zaplaceno', 'Prevodem', 'CZK', 'FPES001', 'Právní konzultace — smlouva o dílo'),
            (5, 'FP-ES002', '2026-03-05', NULL, '2026-03-19',
                'Eva Svobodová', 2, 8,
                850, 0, 850, 'Nezaplaceno', 'Hotove', 'CZK', 'FPES002', 'Květiny do kanceláře');

            -- Položky přijatých faktur
            INSERT INTO SkladZboziPrijata (Id, FakturaPrijataId, NazevZbozi, MjTyp, MjMnozstvi,
                MjCenaBez, DphPr, MjCenaDph, MjCenaS, CelkemBez, CelkemDph, CelkemS) VALUES
            (1, 1, 'Návrh loga — 3 varianty', 'ks', 1, 5000, 21, 1050, 6050, 5000, 1050, 6050),
            (2, 1, 'Grafický manuál', 'ks', 1, 3000, 21, 630, 3630, 3000, 630, 3630),
            (3, 2, 'Stavební práce — bourání', 'hod', 40, 500, 21, 105, 605, 20000, 4200, 24200),
            (4, 2, 'Materiál — sádrokarton, barvy', 'komplet', 1, 25000, 21, 5250, 30250, 25000, 5250, 30250),
            (5, 3, 'Skupinová výuka angličtiny', 'hod', 24, 500, 21, 105, 605, 12000, 2520, 14520),
            (6, 4, 'Právní konzultace 2 hod', 'hod', 2, 1750, 0, 0, 1750, 3500, 0, 3500),
            (7, 5, 'Řezané květiny — kytice', 'ks', 1, 850, 0, 0, 850, 850, 0, 850);

            -- Platby přijatých faktur
            INSERT INTO FakturyPrijatePlatby (""ID-FPP"", FakturaPrijataId, Zaplaceno, DatumZaplaceni, Poznamka) VALUES
            (1, 1, 9680, '2026-02-02', 'Úhrada převodem'),
            (2, 2, 54450, '2026-02-18', 'Úhrada převodem — 1. etapa'),
            (3, 4, 3500, '2026-01-22', 'Převodem');
        ";
        cmd.ExecuteNonQuery();
        Console.WriteLine("5 přijatých faktur + 7 položek + 3 platby");
    }

    /// <summary>
    /// Records stock receipts and issues for products 6 to 8, the only products with stock. Initial
    /// receipts are priced at each product's NakupniCena (55, 1200, 22) and issues at its
    /// CenaBezDph (99, 1890, 45). A non-NULL FakturaVydanaId ties an issue to issued invoice 1 or
    /// 3, while internal use leaves it NULL. TypPohybu is stored as text, and these rows do not
    /// update SkladoveMnozstvi in Produkty.
    /// </summary>
    private static void SeedWarehouseMovements(SqliteConnection conn)
    {
        Console.Write("  Skladové pohyby ... ");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            -- Příjmy na sklad (produkty ID 6=Papír, 7=Toner, 8=Obálky)
            INSERT INTO SkladovePohyby (Id, ProduktId, TypPohybu, Mnozstvi, CenaZaJednotku, Datum, Poznamka, FakturaVydanaId) VALUES
            (1, 6, 'Příjem', 500, 55, '2026-01-05', 'Počáteční naskladnění — papír A4', NULL),
            (2, 7, 'Příjem', 25, 1200, '2026-01-05', 'Počáteční naskladnění — tonery HP', NULL),
            (3, 8, 'Příjem', 300, 22, '2026-01-05', 'Počáteční naskladnění — obálky C5', NULL),

            -- Výdeje ze skladu
            (4, 6, 'Výdej', 50, 99, '2026-01-20', 'Prodej — CloudNet Solutions', 1),
            (5, 7, 'Výdej', 2, 1890, '2026-02-10', 'Prodej — Advokátní kancelář Novotný', 3),
            (6, 8, 'Výdej', 20, 45, '2026-02-15', 'Interní spotřeba — kancelář', NULL),

            -- Další příjem
            (7, 6, 'Příjem', 200, 52, '2026-03-01', 'Doplnění zásoby — akční cena', NULL),
            (8, 7, 'Příjem', 10, 1150, '2026-03-10', 'Nový dodavatel — lepší cena', NULL);
        ";
        cmd.ExecuteNonQuery();
        Console.WriteLine("8 skladových pohybů (3 příjmy + 3 výdeje + 2 doplnění)");
    }

    /// <summary>
    /// Creates one active login with zero failed attempts. The password is hashed with BCrypt at
    /// run time, so the stored hash changes on every run because of the random salt. Values go in
    /// as command parameters, and CreatedAt comes from SQLite's datetime('now'), which is UTC text.
    /// </summary>
    private static void SeedDemoUser(SqliteConnection conn)
    {
        Console.Write("  Demo uživatel ... ");
        var hash = BCrypt.Net.BCrypt.HashPassword("demo1234");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO Uzivatele (Jmeno, Prijmeni, Login, PasswordHash, Role, IsActive, CreatedAt, FailedLoginAttempts) VALUES
            (@jmeno, @prijmeni, @login, @hash, @role, 1, datetime('now'), 0);
        ";
        cmd.Parameters.AddWithValue("@jmeno", "Demo");
        cmd.Parameters.AddWithValue("@prijmeni", "Uživatel");
        cmd.Parameters.AddWithValue("@login", "demo");
        cmd.Parameters.AddWithValue("@hash", hash);
        // Role is stored as the enum's integer value, so renumbering UserRole members changes
        // which role this row grants.
        cmd.Parameters.AddWithValue("@role", (int)GalmeRel.Core.Enums.UserRole.Ucetni);
        cmd.ExecuteNonQuery();
        Console.WriteLine("login: demo / heslo: demo1234");
    }
}
