// STAND-IN for the BELRIREL account agent (BelriRel.Agent.exe), which the desktop client starts and
// speaks to in JSON lines over stdin/stdout. It is not the real account component: it keeps accounts,
// configs, payments, notifications, support tickets and routing settings in memory for one run.
// Sign-in and billing are plain stand-ins: a payment stays pending until the id is listed in the file
// that the environment variable BELRIREL_STUB_PAID_PAYMENTS names (only tests set it), and the captcha's
// digits are random unless BELRIREL_STUB_CAPTCHA fixes them (only tests set it).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var agent = new Agent();
using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
while (await input.ReadLineAsync() is { } line)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    foreach (var response in agent.Handle(line))
        await output.WriteLineAsync(response.ToJsonString());
}

sealed class AgentError(string message) : Exception(message);

sealed class Agent
{
    private const string LatestVersion = "3.1.0";
    private const string BotUrl = "https://t.me/belrirel_bot";
    private static readonly (string Id, int Days, decimal Price, string Country, string Label, bool Qwdtt)[] Catalogue =
    {
        ("nl-30", 30, 199, "NL", "Нидерланды", true),
        ("nl-90", 90, 499, "NL", "Нидерланды", true),
        ("de-30", 30, 199, "DE", "Германия", false),
    };
    private static readonly (int Days, decimal Price)[] Renewals = { (30, 199), (90, 499) };
    private const decimal QwdttPrice = 99;

    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Payment> _payments = new();
    private Account? _current;
    private string _captcha = NewCaptcha();
    private bool _smart, _split, _bypass;
    private JsonArray _splitApps = new();
    private List<string> _routes = NewRoutes();
    private int _routesRevision = 1;
    private DateTime _routesUpdated = DateTime.UtcNow;
    private int _ticketCounter = 1000;

    public List<JsonObject> Handle(string line)
    {
        var responses = new List<JsonObject>();
        JsonObject? request = null;
        JsonObject result;
        try
        {
            request = JsonNode.Parse(line) as JsonObject ?? throw new AgentError("Некорректный запрос.");
            result = Dispatch(Str(request, "method"), request, responses);
            result["ok"] = true;
        }
        catch (Exception exception)
        {
            result = new JsonObject { ["ok"] = false, ["error"] = exception is AgentError ? exception.Message : "Ошибка компонента аккаунта: " + exception.Message };
        }
        responses.Add(result);
        foreach (var response in responses)
        {
            response["id"] = request?["id"]?.DeepClone() ?? string.Empty;
            response["version"] = request?["version"]?.DeepClone() ?? 1;
        }
        return responses;
    }

    private JsonObject Dispatch(string method, JsonObject request, List<JsonObject> progress) => method switch
    {
        "state" => State(),
        "captcha" => new JsonObject { ["captchaImage"] = CaptchaImage(_captcha) },
        "login" or "register" => SignIn(request, method == "register"),
        "routes" => Routes(request["refresh"]?.GetValue<bool>() == true),
        "save_routing" => SaveRouting(request),
        "app_update" => AppUpdate(Str(request, "currentVersion")),
        "download_update" => DownloadUpdate(progress),
        _ => AccountMethod(method, request, _current ?? throw new AgentError("Войдите в аккаунт BELRIREL."))
    };

    private JsonObject AccountMethod(string method, JsonObject request, Account account) => method switch
    {
        "logout" => Logout(),
        "telegram" => Telegram(account, create: false),
        "telegram_link" => Telegram(account, create: true),
        "configs" => Configs(account, request["refresh"]?.GetValue<bool>() == true),
        "config" => new JsonObject { ["configText"] = ActiveConfig(account, request).Text },
        "qwdtt_profile" => new JsonObject { ["configText"] = QwdttProfile(account, ActiveConfig(account, request)) },
        "qwdtt_room" => Room(account),
        "qwdtt_room_save" => SaveRoom(account, request),
        "products" => Products(),
        "create_payment" => CreatePayment(account, request),
        "create_renewal_payment" => CreateRenewalPayment(account, request),
        "create_addon_payment" => CreateAddonPayment(account, request),
        "payment_status" => PaymentStatus(account, Str(request, "paymentId")),
        "notifications" => Notifications(account),
        "mark_notifications_read" => MarkRead(account, Ids(request)),
        "delete_read_notifications" => DeleteRead(account, Ids(request)),
        "support_tickets" => Tickets(account),
        "support_ticket" => TicketView(FindTicket(account, request)),
        "create_support_ticket" => CreateTicket(account, request),
        "reply_support_ticket" => Reply(FindTicket(account, request), Str(request, "supportMessage")),
        "set_support_ticket_closed" => SetClosed(FindTicket(account, request), request["supportClosed"]?.GetValue<bool>() == true),
        "upload_support_attachment" => Upload(FindTicket(account, request), Str(request, "supportFilePath")),
        "download_support_attachment" => Download(account, Str(request, "attachmentId"), Str(request, "supportSavePath")),
        _ => throw new AgentError("Неизвестный запрос: " + method)
    };

    // ----- Account -----

    private JsonObject State()
    {
        var state = new JsonObject { ["authenticated"] = _current is not null, ["email"] = _current?.Email ?? string.Empty };
        if (_current?.LastPayment is { } payment)
        {
            state["lastPaymentId"] = payment.Id;
            state["lastPaymentUrl"] = payment.Url;
            state["lastPaymentKind"] = payment.Kind;
            state["lastPaymentConfigId"] = payment.ConfigId;
            state["lastPaymentStatus"] = payment.Paid ? "paid" : "pending";
        }
        return state;
    }

    private JsonObject SignIn(JsonObject request, bool register)
    {
        var email = Str(request, "email").Trim();
        var password = Str(request, "password");
        var captcha = Str(request, "captcha").Trim();
        var expected = _captcha;
        _captcha = NewCaptcha();
        if (captcha != expected)
            throw new AgentError("Неверный код с картинки.");

        if (register)
        {
            if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@'))
                throw new AgentError("Укажите корректный e-mail.");
            if (password.Length < 6)
                throw new AgentError("Пароль должен быть не короче 6 символов.");
            if (_accounts.ContainsKey(email))
                throw new AgentError("Аккаунт с таким e-mail уже зарегистрирован.");
            var account = new Account(email, password);
            account.Configs.Add(new Config("Пробный доступ", "NL", DateTime.UtcNow.AddDays(3), trial: true));
            Notify(account, "Добро пожаловать в BELRIREL", "Пробный доступ на 3 дня уже в списке конфигов.");
            _accounts[email] = account;
        }
        else if (!_accounts.TryGetValue(email, out var existing) || existing.Password != password)
        {
            throw new AgentError("Неверный e-mail или пароль.");
        }

        _current = _accounts[email];
        return State();
    }

    private JsonObject Logout()
    {
        _current = null;
        return State();
    }

    private static JsonObject Telegram(Account account, bool create)
    {
        var telegram = new JsonObject { ["telegram_linked"] = false, ["telegram_id_masked"] = string.Empty };
        if (create)
        {
            var code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
            telegram["telegram_link_command"] = "/link " + code;
            telegram["telegram_link_expires_at"] = DateTime.UtcNow.AddMinutes(10).ToString("O");
            telegram["telegram_deep_link"] = $"{BotUrl}?start=link_{code}";
        }
        return new JsonObject { ["telegram"] = new JsonObject { ["account"] = telegram, ["bot_url"] = BotUrl } };
    }

    // ----- Configs, Обход БС and routing -----

    private static JsonObject Configs(Account account, bool refresh)
    {
        var response = new JsonObject { ["configs"] = new JsonArray(account.Configs.Select(ConfigJson).ToArray<JsonNode?>()) };
        if (refresh)
        {
            var texts = new JsonObject();
            var profiles = new JsonObject();
            var errors = new JsonArray();
            foreach (var config in account.Configs)
            {
                if (!config.Active) { errors.Add($"«{config.Name}»: срок действия истёк."); continue; }
                texts[config.Id] = config.Text;
                if (config.Qwdtt) profiles[config.Id] = QwdttProfile(account, config);
            }
            response["configRefresh"] = new JsonObject { ["configTexts"] = texts, ["qwdttProfiles"] = profiles, ["errors"] = errors };
        }
        return response;
    }

    private static JsonObject ConfigJson(Config config) => new()
    {
        ["id"] = config.Id,
        ["name"] = config.Name,
        ["country"] = config.Country,
        ["protocol_id"] = "awg2",
        ["expires_at"] = config.ExpiresAt.ToString("O"),
        ["days_left"] = (int)Math.Floor((config.ExpiresAt - DateTime.UtcNow).TotalDays),
        ["status"] = config.Active ? "active" : "expired",
        ["is_trial"] = config.Trial,
        ["can_renew"] = true,
        ["renewal_options"] = new JsonArray(Renewals.Select(option =>
            (JsonNode?)new JsonObject { ["days"] = option.Days, ["price_rub"] = option.Price }).ToArray()),
        ["qwdtt_enabled"] = config.Qwdtt,
        ["can_buy_qwdtt"] = !config.Qwdtt,
        ["qwdtt_price_rub"] = QwdttPrice,
    };

    private static Config FindConfig(Account account, string configId) =>
        account.Configs.FirstOrDefault(config => config.Id == configId) ?? throw new AgentError("Конфиг не найден.");

    private static Config ActiveConfig(Account account, JsonObject request)
    {
        var config = FindConfig(account, Str(request, "configId"));
        return config.Active ? config : throw new AgentError("Срок действия конфига истёк. Продлите его.");
    }

    private static string QwdttProfile(Account account, Config config)
    {
        if (!config.Qwdtt)
            throw new AgentError("Обход БС не подключён для этого конфига.");
        return new JsonObject
        {
            ["profile"] = "qwdtt",
            ["config_id"] = config.Id,
            ["room"] = account.RoomUrl,
            ["token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        }.ToJsonString();
    }

    private static JsonObject Room(Account account) => new()
    {
        ["qwdttRoom"] = new JsonObject
        {
            ["room"] = new JsonObject { ["url"] = account.RoomUrl, ["personal"] = account.RoomPersonal, ["revision"] = account.RoomRevision.ToString() }
        }
    };

    private static JsonObject SaveRoom(Account account, JsonObject request)
    {
        if (Str(request, "roomRevision") != account.RoomRevision.ToString())
            throw new AgentError("Ссылка на комнату уже изменилась. Обновите данные и повторите.");
        var link = Str(request, "roomLink").Trim();
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new AgentError("Укажите ссылку на комнату, начинающуюся с https://.");
        account.RoomUrl = link;
        account.RoomPersonal = true;
        account.RoomRevision++;
        return Room(account);
    }

    private JsonObject Routes(bool refresh)
    {
        if (refresh)
        {
            _routes = NewRoutes();
            _routesRevision++;
            _routesUpdated = DateTime.UtcNow;
        }
        return new JsonObject
        {
            ["smartEnabled"] = _smart,
            ["splitEnabled"] = _split,
            ["bypassEnabled"] = _bypass,
            ["splitApps"] = _splitApps.DeepClone(),
            ["routes"] = new JsonArray(_routes.Select(route => (JsonNode?)route).ToArray()),
            ["routesVersion"] = $"{_routesUpdated:yyyyMMdd}.{_routesRevision}",
            ["routesUpdated"] = _routesUpdated.ToString("O"),
            ["routesOffline"] = false,
        };
    }

    private JsonObject SaveRouting(JsonObject request)
    {
        _smart = request["smartEnabled"]?.GetValue<bool>() == true;
        _split = request["splitEnabled"]?.GetValue<bool>() == true;
        _bypass = request["bypassEnabled"]?.GetValue<bool>() == true;
        _splitApps = request["splitApps"]?.DeepClone() as JsonArray ?? new JsonArray();
        return Routes(refresh: false);
    }

    /// <summary>A few random /24 networks: the stand-in hands out no fixed address.</summary>
    private static List<string> NewRoutes() => Enumerable.Range(0, 5)
        .Select(_ => $"{RandomNumberGenerator.GetInt32(11, 224)}.{RandomNumberGenerator.GetInt32(256)}.{RandomNumberGenerator.GetInt32(256)}.0/24")
        .ToList();

    // ----- Purchases -----

    private static JsonObject Products() => new()
    {
        ["plans"] = new JsonArray(Catalogue.Select(plan => (JsonNode?)new JsonObject
        {
            ["id"] = plan.Id,
            ["days"] = plan.Days,
            ["price_rub"] = plan.Price,
            ["country_code"] = plan.Country,
            ["country_label"] = plan.Label,
            ["protocol_id"] = "awg2",
            ["qwdtt_available"] = plan.Qwdtt,
            ["qwdtt_price_rub"] = plan.Qwdtt ? QwdttPrice : 0,
        }).ToArray())
    };

    private JsonObject CreatePayment(Account account, JsonObject request)
    {
        var planId = request["plan"]?["id"]?.GetValue<string>();
        var plan = Catalogue.FirstOrDefault(item => item.Id == planId);
        if (plan.Id is null)
            throw new AgentError("Тариф не найден.");
        var name = Str(request, "configName").Trim();
        var qwdtt = request["qwdttEnabled"]?.GetValue<bool>() == true;
        if (qwdtt && !plan.Qwdtt)
            throw new AgentError("Для этого тарифа Обход БС недоступен.");
        var payment = new Payment("plan", string.Empty, string.IsNullOrEmpty(name) ? $"Конфиг {account.Configs.Count + 1}" : name,
            plan.Days, plan.Country, qwdtt, plan.Price + (qwdtt ? QwdttPrice : 0));
        return Register(account, payment);
    }

    private JsonObject CreateRenewalPayment(Account account, JsonObject request)
    {
        var config = FindConfig(account, Str(request, "configId"));
        var days = request["days"]?.GetValue<int>() ?? 0;
        var option = Renewals.FirstOrDefault(item => item.Days == days);
        if (option.Days == 0)
            throw new AgentError("Такого срока продления нет.");
        return Register(account, new Payment("renewal", config.Id, config.Name, days, config.Country, false, option.Price));
    }

    private JsonObject CreateAddonPayment(Account account, JsonObject request)
    {
        var config = FindConfig(account, Str(request, "configId"));
        if (Str(request, "addonId") != "qwdtt")
            throw new AgentError("Такого дополнения нет.");
        if (config.Qwdtt)
            throw new AgentError("Обход БС уже подключён.");
        return Register(account, new Payment("addon", config.Id, config.Name, 0, config.Country, true, QwdttPrice));
    }

    private JsonObject Register(Account account, Payment payment)
    {
        _payments[payment.Id] = payment;
        account.LastPayment = payment;
        return new JsonObject { ["payment"] = new JsonObject { ["payment_id"] = payment.Id, ["payment_url"] = payment.Url } };
    }

    private JsonObject PaymentStatus(Account account, string paymentId)
    {
        if (!_payments.TryGetValue(paymentId, out var payment))
            throw new AgentError("Платёж не найден.");
        if (!payment.Paid && MarkedPaidByTest(payment.Id))
            Complete(account, payment);
        var status = new JsonObject { ["payment_id"] = payment.Id, ["status"] = payment.Paid ? "paid" : "pending" };
        if (payment.Paid)
            status["config_id"] = payment.ConfigId;
        return new JsonObject { ["paymentStatus"] = status };
    }

    /// <summary>Billing stand-in: only a test, through this variable, can make a payment paid.</summary>
    private static bool MarkedPaidByTest(string paymentId) =>
        Environment.GetEnvironmentVariable("BELRIREL_STUB_PAID_PAYMENTS") is { Length: > 0 } path
        && File.Exists(path)
        && File.ReadAllLines(path).Any(line => line.Trim() == paymentId);

    private static void Complete(Account account, Payment payment)
    {
        payment.Paid = true;
        if (payment.Kind == "plan")
        {
            var config = new Config(payment.ConfigName, payment.Country, DateTime.UtcNow.AddDays(payment.Days), trial: false) { Qwdtt = payment.Qwdtt };
            account.Configs.Add(config);
            payment.ConfigId = config.Id;
            Notify(account, "Оплата получена", $"Конфиг «{config.Name}» готов к подключению.");
            return;
        }

        var target = FindConfig(account, payment.ConfigId);
        if (payment.Kind == "renewal")
        {
            target.ExpiresAt = (target.ExpiresAt > DateTime.UtcNow ? target.ExpiresAt : DateTime.UtcNow).AddDays(payment.Days);
            target.Trial = false;
            Notify(account, "Конфиг продлён", $"«{target.Name}» продлён на {payment.Days} дн.");
        }
        else
        {
            target.Qwdtt = true;
            Notify(account, "Обход БС подключён", $"Для «{target.Name}» подключён Обход БС.");
        }
    }

    // ----- Notifications -----

    private static void Notify(Account account, string title, string body) =>
        account.Notifications.Add(new Note(Guid.NewGuid().ToString("N"), title, body, DateTime.Now.ToString("dd.MM.yyyy HH:mm")));

    private static JsonObject Notifications(Account account) => new()
    {
        ["notifications"] = new JsonArray(account.Notifications.Select(note => (JsonNode?)new JsonObject
        {
            ["id"] = note.Id,
            ["title"] = note.Title,
            ["body"] = note.Body,
            ["created_label"] = note.Created,
            ["is_read"] = note.Read,
        }).ToArray()),
        ["unreadCount"] = account.Notifications.Count(note => !note.Read),
    };

    private static JsonObject MarkRead(Account account, HashSet<string> ids)
    {
        foreach (var note in account.Notifications.Where(note => ids.Contains(note.Id)))
            note.Read = true;
        return Notifications(account);
    }

    private static JsonObject DeleteRead(Account account, HashSet<string> ids)
    {
        account.Notifications.RemoveAll(note => note.Read && ids.Contains(note.Id));
        return Notifications(account);
    }

    // ----- Support -----

    private static readonly string[] Categories = { "connection", "config", "payment", "account", "application", "other" };

    private static JsonObject Tickets(Account account) => new()
    {
        ["supportTickets"] = new JsonArray(account.Tickets.Select(ticket => (JsonNode?)TicketJson(ticket)).ToArray()),
        ["supportUnreadCount"] = 0,
    };

    private static JsonObject TicketJson(Ticket ticket) => new()
    {
        ["id"] = ticket.Id,
        ["ticket_number"] = ticket.Number,
        ["subject"] = ticket.Subject,
        ["category"] = ticket.Category,
        ["status"] = ticket.Status,
        ["source"] = "desktop",
        ["created_at"] = ticket.Created.ToString("O"),
        ["updated_at"] = ticket.Updated.ToString("O"),
        ["last_message_at"] = ticket.Updated.ToString("O"),
        ["client_unread"] = 0,
    };

    private static JsonObject TicketView(Ticket ticket) => new()
    {
        ["supportTicket"] = TicketJson(ticket),
        ["supportMessages"] = new JsonArray(ticket.Messages.Select(message => (JsonNode?)new JsonObject
        {
            ["id"] = message.Id,
            ["ticket_id"] = ticket.Id,
            ["sender_name"] = message.Sender,
            ["sender_role"] = "client",
            ["body"] = message.Body,
            ["diagnostics"] = message.Diagnostics,
            ["created_at"] = message.Created.ToString("O"),
        }).ToArray()),
        ["supportAttachments"] = new JsonArray(ticket.Attachments.Select(attachment =>
            (JsonNode?)new JsonObject { ["id"] = attachment.Id, ["file_name"] = attachment.FileName }).ToArray()),
    };

    private static Ticket FindTicket(Account account, JsonObject request) =>
        account.Tickets.FirstOrDefault(ticket => ticket.Id == Str(request, "ticketId")) ?? throw new AgentError("Обращение не найдено.");

    private JsonObject CreateTicket(Account account, JsonObject request)
    {
        var message = Str(request, "supportMessage").Trim();
        if (message.Length == 0)
            throw new AgentError("Опишите проблему в сообщении.");
        var category = Str(request, "supportCategory");
        var subject = Str(request, "supportSubject").Trim();
        var ticket = new Ticket(
            $"BR-{++_ticketCounter}",
            subject.Length == 0 ? "Обращение" : subject,
            Categories.Contains(category) ? category : "other");
        var diagnostics = $"Версия: {Str(request, "currentVersion")}; конфиг: {Str(request, "configId")}; {Str(request, "diagnostics")}";
        ticket.Messages.Add(new Message(account.Email, message, diagnostics));
        account.Tickets.Add(ticket);
        return TicketView(ticket);
    }

    private static JsonObject Reply(Ticket ticket, string message)
    {
        if (ticket.Status == "closed")
            throw new AgentError("Обращение закрыто. Откройте его снова, чтобы ответить.");
        if (string.IsNullOrWhiteSpace(message))
            throw new AgentError("Напишите сообщение.");
        ticket.Messages.Add(new Message("Вы", message.Trim(), string.Empty));
        ticket.Status = "waiting_staff";
        ticket.Updated = DateTime.UtcNow;
        return TicketView(ticket);
    }

    private static JsonObject SetClosed(Ticket ticket, bool closed)
    {
        ticket.Status = closed ? "closed" : "open";
        ticket.Updated = DateTime.UtcNow;
        return TicketView(ticket);
    }

    private static JsonObject Upload(Ticket ticket, string path)
    {
        if (!File.Exists(path))
            throw new AgentError("Файл не найден.");
        if (new FileInfo(path).Length > 10 * 1024 * 1024)
            throw new AgentError("Файл больше 10 МБ.");
        ticket.Attachments.Add(new Attachment(Guid.NewGuid().ToString("N"), Path.GetFileName(path), File.ReadAllBytes(path)));
        ticket.Updated = DateTime.UtcNow;
        return TicketView(ticket);
    }

    private static JsonObject Download(Account account, string attachmentId, string savePath)
    {
        var attachment = account.Tickets.SelectMany(ticket => ticket.Attachments).FirstOrDefault(item => item.Id == attachmentId)
                         ?? throw new AgentError("Вложение не найдено.");
        if (string.IsNullOrWhiteSpace(savePath))
            throw new AgentError("Не указан путь для сохранения.");
        File.WriteAllBytes(savePath, attachment.Bytes);
        return new JsonObject { ["downloadPath"] = savePath };
    }

    // ----- App update -----

    private static JsonObject AppUpdate(string currentVersion)
    {
        var available = !Version.TryParse(currentVersion, out var current) || current < Version.Parse(LatestVersion);
        return new JsonObject { ["appUpdate"] = new JsonObject { ["available"] = available, ["version"] = LatestVersion } };
    }

    private static JsonObject DownloadUpdate(List<JsonObject> progress)
    {
        foreach (var percent in new[] { 0, 25, 50, 75, 100 })
            progress.Add(new JsonObject { ["progress"] = true, ["progressPercent"] = percent, ["progressMessage"] = $"Загрузка обновления {LatestVersion}: {percent}%" });
        var path = Path.Combine(Path.GetTempPath(), $"BELRIREL-Setup-{LatestVersion}.exe");
        File.WriteAllText(path, $"BELRIREL {LatestVersion} installer (stand-in file)");
        return new JsonObject { ["updatePath"] = path };
    }

    // ----- Helpers -----

    private static string Str(JsonObject request, string name) =>
        request[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    private static HashSet<string> Ids(JsonObject request) =>
        (request["notificationIds"] as JsonArray ?? new JsonArray()).Select(id => id?.GetValue<string>() ?? string.Empty).ToHashSet();

    private static string NewCaptcha() =>
        Environment.GetEnvironmentVariable("BELRIREL_STUB_CAPTCHA") is { Length: > 0 } fixedDigits
            ? fixedDigits
            : RandomNumberGenerator.GetInt32(1000, 10000).ToString();

    /// <summary>Draws the digits with a 3×5 font into a 24-bit BMP and returns it as base64.</summary>
    private static string CaptchaImage(string digits)
    {
        string[] font = { "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
                          "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111" };
        const int scale = 4;
        int width = digits.Length * 4 * scale + 2 * scale, height = 7 * scale, stride = (width * 3 + 3) & ~3;
        var pixels = new byte[stride * height];
        Array.Fill(pixels, (byte)0xF2);
        for (var index = 0; index < digits.Length; index++)
        {
            var glyph = char.IsDigit(digits[index]) ? font[digits[index] - '0'] : "000000000000000";
            for (var cell = 0; cell < 15; cell++)
            {
                if (glyph[cell] != '1') continue;
                for (var dy = 0; dy < scale; dy++)
                for (var dx = 0; dx < scale; dx++)
                {
                    var x = scale + index * 4 * scale + cell % 3 * scale + dx;
                    var y = height - 1 - (scale + cell / 3 * scale + dy);
                    pixels.AsSpan(y * stride + x * 3, 3).Fill(0x30);
                }
            }
        }

        using var bitmap = new MemoryStream();
        using var writer = new BinaryWriter(bitmap);
        writer.Write((byte)'B'); writer.Write((byte)'M'); writer.Write(54 + pixels.Length); writer.Write(0); writer.Write(54);
        writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((short)1); writer.Write((short)24);
        writer.Write(0); writer.Write(pixels.Length); writer.Write(2835); writer.Write(2835); writer.Write(0); writer.Write(0);
        writer.Write(pixels);
        writer.Flush();
        return Convert.ToBase64String(bitmap.ToArray());
    }

    private sealed class Account(string email, string password)
    {
        public string Email { get; } = email;
        public string Password { get; } = password;
        public List<Config> Configs { get; } = new();
        public List<Note> Notifications { get; } = new();
        public List<Ticket> Tickets { get; } = new();
        public Payment? LastPayment { get; set; }
        public string RoomUrl { get; set; } = "https://rooms.belrirel.invalid/common";
        public bool RoomPersonal { get; set; }
        public int RoomRevision { get; set; } = 1;
    }

    private sealed class Config(string name, string country, DateTime expiresAt, bool trial)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Name { get; } = name;
        public string Country { get; } = country;
        public DateTime ExpiresAt { get; set; } = expiresAt;
        public bool Trial { get; set; } = trial;
        public bool Qwdtt { get; set; }
        public bool Active => ExpiresAt > DateTime.UtcNow;

        /// <summary>An AmneziaWG config with fresh keys and a random tunnel address, no fixed host.</summary>
        public string Text { get; } =
            $"[Interface]\nPrivateKey = {Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}\n" +
            $"Address = 10.{RandomNumberGenerator.GetInt32(256)}.{RandomNumberGenerator.GetInt32(256)}.{RandomNumberGenerator.GetInt32(2, 255)}/32\n" +
            $"Jc = 4\nJmin = 40\nJmax = 70\n\n[Peer]\nPublicKey = {Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}\n" +
            $"AllowedIPs = 0.0.0.0/0\nEndpoint = {country.ToLowerInvariant()}.vpn.belrirel.invalid:51820\n";
    }

    private sealed class Payment(string kind, string configId, string configName, int days, string country, bool qwdtt, decimal amount)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Kind { get; } = kind;
        public string ConfigId { get; set; } = configId;
        public string ConfigName { get; } = configName;
        public int Days { get; } = days;
        public string Country { get; } = country;
        public bool Qwdtt { get; } = qwdtt;
        public string Url => $"https://pay.belrirel.invalid/{Id}?amount={amount:0.##}";
        public bool Paid { get; set; }
    }

    private sealed class Note(string id, string title, string body, string created)
    {
        public string Id { get; } = id;
        public string Title { get; } = title;
        public string Body { get; } = body;
        public string Created { get; } = created;
        public bool Read { get; set; }
    }

    private sealed class Ticket(string number, string subject, string category)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Number { get; } = number;
        public string Subject { get; } = subject;
        public string Category { get; } = category;
        public string Status { get; set; } = "new";
        public DateTime Created { get; } = DateTime.UtcNow;
        public DateTime Updated { get; set; } = DateTime.UtcNow;
        public List<Message> Messages { get; } = new();
        public List<Attachment> Attachments { get; } = new();
    }

    private sealed record Message(string Sender, string Body, string Diagnostics)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public DateTime Created { get; } = DateTime.UtcNow;
    }

    private sealed record Attachment(string Id, string FileName, byte[] Bytes);
}
