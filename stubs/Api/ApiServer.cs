// Stand-in for the TalbeZa web API: the endpoints that AuthApi and ApiCompanyService call, plus a
// few of a computer's browser (api/desktop/...) so that every phone job has its input.
using TalbeZa.Shared.Models;
using TalbeZa.Shared.Validation;

namespace TalbeZa.Api;

public static class ApiServer
{
    private sealed record Credentials(string Email, string Password);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        builder.Services.AddProblemDetails();
        builder.Services.AddSingleton(new Store(
            TimeSpan.FromMinutes(config.GetValue("Session:Minutes", 30.0)),
            config.GetSection("Offices").Get<List<OfficeSettings>>() ?? [],
            config.GetSection("Admins").Get<List<string>>() ?? []));

        var app = builder.Build();

        // One request at a time: the data is plain in-memory lists.
        var gate = new SemaphoreSlim(1);
        app.Use(async (http, next) =>
        {
            await gate.WaitAsync();
            try { await next(http); }
            finally { gate.Release(); }
        });

        MapAuth(app);
        MapAccount(app.MapGroup("api/account").AddEndpointFilter(RequireSession));
        MapLoginRequests(app.MapGroup("api/auth/login-requests").AddEndpointFilter(RequireSession));
        MapCompanies(app.MapGroup("api/companies").AddEndpointFilter(RequireSession));
        MapDesktop(app);
        return app;
    }

    private static IResult Problem(int status, string detail) => Results.Problem(detail: detail, statusCode: status);

    private static IResult BadSignature() => Problem(400, "Az aláírás nem érvényes, vagy a kihívás lejárt. Próbáld újra.");

    private static string BaseUrl(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}/";

    private static async ValueTask<object?> RequireSession(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var store = http.RequestServices.GetRequiredService<Store>();
        var header = http.Request.Headers.Authorization.ToString();
        var session = store.FindSession(header.StartsWith("Bearer ") ? header[7..] : null);
        if (session is null)
            return Problem(401, "A belépés lejárt. Lépj be újra.");
        http.Items[typeof(Session)] = session;
        return await next(context);
    }

    private static Session SessionOf(HttpContext http) => (Session)http.Items[typeof(Session)]!;

    private static Account Me(HttpContext http, Store store) =>
        store.Accounts.First(a => a.Id == SessionOf(http).AccountId);

    // ---- Sign-in with a device ----

    private static void MapAuth(WebApplication app)
    {
        app.MapPost("api/auth/challenge", (Store store) =>
        {
            var challenge = store.NewChallenge();
            return new ChallengeResponse(challenge.Id, challenge.Nonce);
        });

        app.MapPost("api/auth/register", (AppRegisterRequest request, Store store, HttpContext http) =>
        {
            var error = AccountRules.ValidateFullName(request.FullName) ?? AccountRules.ValidateEmail(request.Email)
                ?? AccountRules.ValidatePassword(request.Password);
            if (error is not null)
                return Problem(400, error);
            if (store.FindAccount(request.Email) is not null)
                return Problem(400, "Ezzel az e-mail címmel már van fiók. Lépj be e-maillel.");
            var proof = request.Device;
            if (!store.Verify(AuthPurpose.AddDevice, proof.ChallengeId, AccountRules.EmailKey(request.Email),
                    proof.PublicKey, proof.Signature))
                return BadSignature();

            var account = store.CreateAccount(request.FullName, request.Email, request.Password);
            var device = store.AddDevice(account, proof);
            store.MailConfirmation(account, account.Email, BaseUrl(http));
            var now = DateTime.UtcNow;
            return Results.Ok(new AuthResponse(device.Id, account.FullName, account.Email, "", now, now,
                EmailConfirmationRequired: true, Role: account.Role));
        });

        app.MapPost("api/auth/resend-confirmation", (EmailRequest request, Store store, HttpContext http) =>
        {
            // An unknown or confirmed address gets the same answer, so it tells nothing.
            if (store.FindAccount(request.Email) is { EmailConfirmed: false } account)
                store.MailConfirmation(account, account.Email, BaseUrl(http));
            return Results.NoContent();
        });

        app.MapGet("api/auth/confirm-email", (string token, Store store) =>
        {
            if (!store.Confirmations.Remove(token, out var confirmation))
                return Results.Content("A link érvénytelen vagy már felhasználták.", "text/plain; charset=utf-8", statusCode: 404);
            var account = store.Accounts.First(a => a.Id == confirmation.AccountId);
            account.Email = confirmation.Email;
            account.EmailConfirmed = true;
            return Results.Content("Az e-mail címed megerősítve. Lépj be az appban.", "text/plain; charset=utf-8");
        });

        app.MapPost("api/auth/password-device", (PasswordDeviceRequest request, Store store) =>
        {
            var account = store.FindAccount(request.Email);
            if (account is null || !Store.CheckPassword(account, request.Password))
                return Problem(400, "Hibás e-mail cím vagy jelszó.");
            if (!account.EmailConfirmed)
                return Problem(403, "Előbb erősítsd meg az e-mail címed.");
            var proof = request.Device;
            if (!store.Verify(AuthPurpose.AddDevice, proof.ChallengeId, AccountRules.EmailKey(request.Email),
                    proof.PublicKey, proof.Signature))
                return BadSignature();
            return Results.Ok(store.StartSession(account, store.AddDevice(account, proof)));
        });

        app.MapPost("api/auth/pair", (PairDeviceRequest request, Store store) =>
        {
            var pairing = store.Pairings.FirstOrDefault(p => p.Id == request.PairingId);
            if (pairing is null || pairing.Token != request.Token || pairing.State != PairingState.Pending
                || pairing.ExpiresAt <= DateTime.UtcNow)
                return Problem(400, "A párosító kód lejárt vagy érvénytelen. Kérj újat a számítógépen.");
            var proof = request.Device;
            if (!store.Verify(AuthPurpose.AddDevice, proof.ChallengeId, pairing.Id.ToString(), proof.PublicKey, proof.Signature))
                return BadSignature();
            var account = store.Accounts.First(a => a.Id == pairing.AccountId);
            var device = store.AddDevice(account, proof);
            pairing.State = PairingState.Completed;
            pairing.DeviceName = device.Name;
            return Results.Ok(store.StartSession(account, device));
        });

        app.MapPost("api/auth/login", (DeviceLoginRequest request, Store store) =>
        {
            var device = store.Devices.FirstOrDefault(d => d.Id == request.DeviceId && !d.Removed);
            if (device is null)
                return Problem(401, "Ez a telefon nincs a fiókhoz rendelve. Add hozzá újra.");
            var account = store.Accounts.First(a => a.Id == device.AccountId);
            if (!account.EmailConfirmed)
                return Problem(403, "Előbb erősítsd meg az e-mail címed.");
            if (!store.Verify(AuthPurpose.Login, request.ChallengeId, device.Id.ToString(), device.PublicKey, request.Signature))
                return BadSignature();
            return Results.Ok(store.StartSession(account, device));
        });
    }

    // ---- The signed-in account ----

    private static void MapAccount(RouteGroupBuilder account)
    {
        account.MapGet("profile", (Store store, HttpContext http) =>
        {
            var me = Me(http, store);
            var phones = store.PhonesOf(me).Count();
            return new ProfileDto(me.FullName, me.Email, me.CreatedAt, phones > 0, me.RecoveryCodes.Count,
                me.Role, me.OfficeName, phones, me.PasswordChangedAt);
        });

        account.MapPut("name", (UpdateNameRequest request, Store store, HttpContext http) =>
        {
            if (AccountRules.ValidateFullName(request.FullName) is { } error)
                return Problem(400, error);
            Me(http, store).FullName = AccountRules.NormalizeFullName(request.FullName);
            return Results.NoContent();
        });

        account.MapPut("email", (UpdateEmailRequest request, Store store, HttpContext http) =>
        {
            var me = Me(http, store);
            if (!Store.CheckPassword(me, request.CurrentPassword))
                return Problem(400, "A jelszó hibás.");
            if (AccountRules.ValidateEmail(request.Email) is { } error)
                return Problem(400, error);
            if (store.FindAccount(request.Email) is { } other && other != me)
                return Problem(400, "Ezzel az e-mail címmel már van fiók.");
            // The address changes only when the link in the mail to the new address is opened.
            store.MailConfirmation(me, AccountRules.NormalizeEmail(request.Email), BaseUrl(http));
            return Results.NoContent();
        });

        account.MapPut("password", (ChangePasswordRequest request, Store store, HttpContext http) =>
        {
            var me = Me(http, store);
            if (!Store.CheckPassword(me, request.CurrentPassword))
                return Problem(400, "A jelenlegi jelszó hibás.");
            if (AccountRules.ValidatePassword(request.NewPassword) is { } error)
                return Problem(400, error);
            Store.SetPassword(me, request.NewPassword);
            me.PasswordChangedAt = DateTime.UtcNow;
            return Results.NoContent();
        });

        account.MapGet("devices", (Store store, HttpContext http) =>
        {
            var current = SessionOf(http).DeviceId;
            return store.PhonesOf(Me(http, store))
                .Select(d => new DeviceDto(d.Id, d.Name, d.CreatedAt, d.LastUsedAt, d.Id == current))
                .ToList();
        });

        account.MapDelete("devices/{id:guid}", (Guid id, Store store, HttpContext http) =>
        {
            var device = store.PhonesOf(Me(http, store)).FirstOrDefault(d => d.Id == id);
            if (device is null)
                return Problem(404, "Nincs ilyen telefon a fiókodon.");
            store.RemoveDevice(device);
            return Results.NoContent();
        });

        account.MapPost("recovery-codes", (PasswordConfirmRequest request, Store store, HttpContext http) =>
        {
            var me = Me(http, store);
            if (!Store.CheckPassword(me, request.Password))
                return Problem(400, "A jelszó hibás.");
            if (!store.PhonesOf(me).Any())
                return Problem(400, "Helyreállító kódot a kétlépcsős azonosítás bekapcsolása után hozhatsz létre.");
            me.RecoveryCodes.Clear();
            for (var i = 0; i < 10; i++)
                me.RecoveryCodes.Add($"{Store.Code()[..4]}-{Store.Code()[..4]}");
            return Results.Ok(new RecoveryCodesDto([.. me.RecoveryCodes]));
        });

        account.MapPost("two-factor/disable", (PasswordConfirmRequest request, Store store, HttpContext http) =>
        {
            var me = Me(http, store);
            if (!Store.CheckPassword(me, request.Password))
                return Problem(400, "A jelszó hibás.");
            foreach (var device in store.PhonesOf(me).ToList())
                store.RemoveDevice(device);
            me.RecoveryCodes.Clear();
            return Results.NoContent();
        });
    }

    // ---- Sign-ins that a computer starts, approved on the phone ----

    private static void MapLoginRequests(RouteGroupBuilder requests)
    {
        requests.MapGet("", (Store store, HttpContext http) =>
        {
            var me = SessionOf(http).AccountId;
            var now = DateTime.UtcNow;
            return store.LoginRequests.Where(r => r.AccountId == me && r.IsPending(now))
                .OrderBy(r => r.CreatedAt).Select(r => r.ToDto()).ToList();
        });

        requests.MapPost("inspect", (InspectLoginRequest request, Store store) =>
            Find(store, request.Id, request.Token, 0) is { } found
                ? Results.Ok(found.ToDto())
                : Problem(404, "A belépési kérés nem található, vagy már lejárt."));

        requests.MapPost("{id:guid}/approve", (Guid id, ApproveLoginRequest request, Store store, HttpContext http) =>
        {
            var session = SessionOf(http);
            if (Find(store, id, request.Token, session.AccountId) is not { } found)
                return Problem(404, "A belépési kérés nem található, vagy már lejárt.");
            var device = store.Devices.First(d => d.Id == session.DeviceId);
            if (!store.Verify(AuthPurpose.ApproveLogin, request.ChallengeId, id.ToString(), device.PublicKey, request.Signature))
                return BadSignature();
            // With a token, the phone claims a QR sign-in for its own account.
            found.AccountId = session.AccountId;
            found.State = "approved";
            return Results.NoContent();
        });

        requests.MapPost("{id:guid}/deny", (Guid id, InspectLoginRequest request, Store store, HttpContext http) =>
        {
            if (Find(store, id, request.Token, SessionOf(http).AccountId) is not { } found)
                return Problem(404, "A belépési kérés nem található, vagy már lejárt.");
            found.State = "denied";
            return Results.NoContent();
        });
    }

    /// <summary>
    /// A pending request: with a token, the one that the token opens; without one, a request of
    /// the signed-in account.
    /// </summary>
    private static LoginRequest? Find(Store store, Guid id, string? token, int accountId) =>
        store.LoginRequests.FirstOrDefault(r => r.Id == id && r.IsPending(DateTime.UtcNow)
            && (string.IsNullOrEmpty(token) ? r.AccountId == accountId : r.Token == token));

    // ---- Companies ----

    private static void MapCompanies(RouteGroupBuilder companies)
    {
        companies.MapGet("", (Store store, HttpContext http) =>
            store.VisibleTo(Me(http, store)).Select(x => store.ListItem(x.Company, x.Permission)).ToList());

        companies.MapGet("current", (Store store, HttpContext http) =>
        {
            var visible = store.VisibleTo(Me(http, store)).ToList();
            // The one the user selected while it stays visible, else the first one.
            var current = visible.FirstOrDefault(x => x.Company.Id == Me(http, store).CurrentCompanyId);
            if (current.Company is null)
                current = visible.FirstOrDefault();
            return current.Company is null ? Results.NoContent() : Results.Ok(store.ListItem(current.Company, current.Permission));
        });

        companies.MapPut("current", (SelectCompanyRequest request, Store store, HttpContext http) =>
        {
            var me = Me(http, store);
            var found = store.VisibleTo(me).FirstOrDefault(x => x.Company.Id == request.Id);
            if (found.Company is null)
                return Problem(404, "A vállalkozás nem található, vagy nincs hozzáférésed.");
            me.CurrentCompanyId = request.Id;
            return Results.Ok(store.ListItem(found.Company, found.Permission));
        });

        companies.MapGet("{id:guid}", (Guid id, Store store, HttpContext http) =>
        {
            var found = store.VisibleTo(Me(http, store)).FirstOrDefault(x => x.Company.Id == id);
            return found.Company is null
                ? Problem(404, "A vállalkozás nem található, vagy nincs hozzáférésed.")
                : Results.Ok(store.Detail(found.Company, found.Permission));
        });

        companies.MapPost("", (NewCompanyInput input, Store store, HttpContext http) =>
        {
            if ((CompanyRules.ValidateName(input.Name) ?? CompanyRules.ValidateTaxNumber(input.TaxNumber)) is { } error)
                return Problem(400, error);
            var me = Me(http, store);
            var office = me.Role is UserRole.Accountant or UserRole.OfficeManager ? me.OfficeName : null;
            var company = new Company
            {
                Id = Guid.NewGuid(),
                Basics = new CompanyBasicsInput(input.Name!.Trim(), CompanyRules.FormatTaxNumber(input.TaxNumber),
                    input.IsSoleTrader, CompanyStatus.Active, null, null, null, null, null, null, null, 12, 31,
                    FinancialStatementType.Annual),
                OfficeName = office,
                ResponsibleId = office is null ? null : me.Id,
                UpdatedById = me.Id,
                UpdatedAt = DateTime.UtcNow,
            };
            company.Members[me.Id] = CompanyPermission.Owner;
            store.Companies.Add(company);
            return Results.Ok(company.Id);
        });

        companies.MapPut("{id:guid}/basics", (Guid id, CompanyBasicsInput input, Store store, HttpContext http) =>
            Edit(store, http, id, company =>
            {
                if ((CompanyRules.ValidateName(input.Name) ?? CompanyRules.ValidateTaxNumber(input.TaxNumber)) is { } error)
                    return Problem(400, error);
                if (input.FiscalYearEndMonth is < 1 or > 12
                    || input.FiscalYearEndDay < 1 || input.FiscalYearEndDay > DateTime.DaysInMonth(2001, input.FiscalYearEndMonth))
                    return Problem(400, "Érvénytelen üzleti év vége.");
                company.Basics = input with
                {
                    Name = input.Name!.Trim(),
                    TaxNumber = CompanyRules.FormatTaxNumber(input.TaxNumber),
                };
                return Results.NoContent();
            }));

        companies.MapPut("{id:guid}/contact", (Guid id, CompanyContactInput input, Store store, HttpContext http) =>
            Edit(store, http, id, company =>
            {
                if (CompanyRules.ValidateOptionalEmail(input.Email) is { } error)
                    return Problem(400, error);
                company.Contact = input;
                return Results.NoContent();
            }));

        companies.MapPut("{id:guid}/addresses", (Guid id, CompanyAddressDto input, Store store, HttpContext http) =>
            Edit(store, http, id, company => Save(company.Addresses, input, input.Id, i => input with { Id = i }, a => a.Id)));

        companies.MapDelete("{id:guid}/addresses/{itemId:guid}", (Guid id, Guid itemId, Store store, HttpContext http) =>
            Edit(store, http, id, company => Delete(company.Addresses, a => a.Id == itemId)));

        companies.MapPut("{id:guid}/bank-accounts", (Guid id, CompanyBankAccountDto input, Store store, HttpContext http) =>
            Edit(store, http, id, company =>
            {
                if (CompanyRules.ValidateBankAccount(input.AccountNumber) is { } error)
                    return Problem(400, error);
                var account = input with { AccountNumber = CompanyRules.FormatBankAccount(input.AccountNumber) };
                return OnePrimary(Save(company.BankAccounts, account, input.Id, i => account with { Id = i }, a => a.Id),
                    input.IsPrimary, company.BankAccounts, a => a.Id, a => a with { IsPrimary = false });
            }));

        companies.MapDelete("{id:guid}/bank-accounts/{itemId:guid}", (Guid id, Guid itemId, Store store, HttpContext http) =>
            Edit(store, http, id, company => Delete(company.BankAccounts, a => a.Id == itemId)));

        companies.MapPut("{id:guid}/activities", (Guid id, CompanyActivityDto input, Store store, HttpContext http) =>
            Edit(store, http, id, company =>
            {
                if (string.IsNullOrWhiteSpace(input.Code))
                    return Problem(400, "Add meg a tevékenység kódját.");
                return OnePrimary(Save(company.Activities, input, input.Id, i => input with { Id = i }, a => a.Id),
                    input.IsPrimary, company.Activities, a => a.Id, a => a with { IsPrimary = false });
            }));

        companies.MapDelete("{id:guid}/activities/{itemId:guid}", (Guid id, Guid itemId, Store store, HttpContext http) =>
            Edit(store, http, id, company => Delete(company.Activities, a => a.Id == itemId)));

        companies.MapPut("{id:guid}/members", (Guid id, GrantAccessInput input, Store store, HttpContext http) =>
            Edit(store, http, id, company =>
            {
                if (store.FindAccount(input.Email) is not { } member)
                    return Problem(400, "Ezzel az e-mail címmel nincs TalbeZa fiók.");
                company.Members[member.Id] = input.Permission;
                return Results.NoContent();
            }, owner: true));

        companies.MapDelete("{id:guid}/members/{userId:int}", (Guid id, int userId, Store store, HttpContext http) =>
            Edit(store, http, id, company => company.Members.Remove(userId)
                ? Results.NoContent()
                : Problem(404, "Ennek a felhasználónak nincs közvetlen hozzáférése."), owner: true));
    }

    /// <summary>
    /// A change to a company the user sees: Owner or Editor may edit, only Owner may manage
    /// access. A successful change records who made it and when.
    /// </summary>
    private static IResult Edit(Store store, HttpContext http, Guid id, Func<Company, IResult> change, bool owner = false)
    {
        var me = Me(http, store);
        var company = store.Companies.FirstOrDefault(c => c.Id == id);
        var permission = company is null ? null : store.PermissionOf(me, company);
        if (company is null || permission is null)
            return Problem(404, "A vállalkozás nem található, vagy nincs hozzáférésed.");
        if (owner ? permission != CompanyPermission.Owner : permission == CompanyPermission.Viewer)
            return Problem(403, "Ehhez nincs jogosultságod ennél a vállalkozásnál.");
        var result = change(company);
        if (result is IStatusCodeHttpResult { StatusCode: < 300 })
            (company.UpdatedById, company.UpdatedAt) = (me.Id, DateTime.UtcNow);
        return result;
    }

    /// <summary>An empty id adds the item under a new id; another id replaces that item.</summary>
    private static IResult Save<T>(List<T> items, T input, Guid id, Func<Guid, T> withId, Func<T, Guid> idOf)
    {
        if (id == Guid.Empty)
        {
            id = Guid.NewGuid();
            items.Add(withId(id));
            return Results.Ok(id);
        }
        var index = items.FindIndex(i => idOf(i) == id);
        if (index < 0)
            return Problem(404, "Ez a tétel már nem létezik.");
        items[index] = input;
        return Results.Ok(id);
    }

    /// <summary>One primary item: a saved item marked primary unmarks the others.</summary>
    private static IResult OnePrimary<T>(IResult saved, bool primary, List<T> items, Func<T, Guid> idOf, Func<T, T> unmark)
    {
        if (primary && saved is IValueHttpResult { Value: Guid primaryId })
            for (var i = 0; i < items.Count; i++)
                if (idOf(items[i]) != primaryId)
                    items[i] = unmark(items[i]);
        return saved;
    }

    private static IResult Delete<T>(List<T> items, Predicate<T> match) =>
        items.RemoveAll(match) > 0 ? Results.NoContent() : Problem(404, "Ez a tétel már nem létezik.");

    // ---- The computer's side, which the phone never calls ----

    private static void MapDesktop(WebApplication app)
    {
        LoginRequest NewRequest(Store store, HttpContext http, LoginRequestKind kind, int? accountId)
        {
            var now = DateTime.UtcNow;
            var request = new LoginRequest
            {
                Id = Guid.NewGuid(),
                Token = Store.NewToken(),
                Kind = kind,
                AccountId = accountId,
                Code = Store.Code(),
                Browser = http.Request.Headers.UserAgent.ToString() is { Length: > 0 } agent ? agent : "Ismeretlen böngésző",
                IpAddress = http.Connection.RemoteIpAddress?.ToString(),
                CreatedAt = now,
                ExpiresAt = now + Store.RequestLifetime,
            };
            store.LoginRequests.Add(request);
            return request;
        }

        // A QR sign-in: the browser shows the QR text, and a phone that scans it signs in there.
        app.MapPost("api/desktop/qr-login", (Store store, HttpContext http) =>
        {
            var request = NewRequest(store, http, LoginRequestKind.QrLogin, null);
            return new { request.Id, request.Code, QrText = new QrPayload(QrKind.Login, request.Id, request.Token).ToString() };
        });

        // A password sign-in of an account with a phone waits for the phone's approval.
        app.MapPost("api/desktop/password-login", (Credentials credentials, Store store, HttpContext http) =>
        {
            var account = store.FindAccount(credentials.Email);
            if (account is null || !Store.CheckPassword(account, credentials.Password))
                return Problem(400, "Hibás e-mail cím vagy jelszó.");
            if (!store.PhonesOf(account).Any())
                return Problem(409, "A fióknak nincs telefonja: a kétlépcsős azonosítás ki van kapcsolva.");
            var request = NewRequest(store, http, LoginRequestKind.SecondFactor, account.Id);
            return Results.Ok(new { request.Id, request.Code });
        });

        app.MapGet("api/desktop/login-requests/{id:guid}", (Guid id, Store store) =>
            store.LoginRequests.FirstOrDefault(r => r.Id == id) is { } request
                ? Results.Ok(new { request.State, request.AccountId })
                : Problem(404, "Nincs ilyen belépési kérés."));

        // A pairing QR for an account, shown on a computer where the user signed in by password.
        app.MapPost("api/desktop/pairing", (Credentials credentials, Store store) =>
        {
            var account = store.FindAccount(credentials.Email);
            if (account is null || !Store.CheckPassword(account, credentials.Password))
                return Problem(400, "Hibás e-mail cím vagy jelszó.");
            var pairing = new Pairing
            {
                Id = Guid.NewGuid(),
                Token = Store.NewToken(),
                AccountId = account.Id,
                ExpiresAt = DateTime.UtcNow + Store.RequestLifetime,
            };
            store.Pairings.Add(pairing);
            var text = new QrPayload(QrKind.Pair, pairing.Id, pairing.Token).ToString();
            // No QR drawing here: the picture carries the text the camera would read.
            var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"320\" height=\"40\"><text x=\"4\" y=\"24\" font-size=\"8\">{System.Net.WebUtility.HtmlEncode(text)}</text></svg>";
            return Results.Ok(new PairingStart(pairing.Id, text, svg, pairing.ExpiresAt));
        });

        app.MapGet("api/desktop/pairing/{id:guid}", (Guid id, Store store) =>
        {
            if (store.Pairings.FirstOrDefault(p => p.Id == id) is not { } pairing)
                return Problem(404, "Nincs ilyen párosítás.");
            var state = pairing.State == PairingState.Pending && pairing.ExpiresAt <= DateTime.UtcNow
                ? PairingState.Expired
                : pairing.State;
            return Results.Ok(new PairingStatus(state, pairing.DeviceName));
        });
    }
}
