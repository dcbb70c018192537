// Stand-in web server for the outside servers: the in-memory state of every stand-in the server
// serves, which tests read and set (StandInServer.State), and loading it from a JSON file.
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class StandInState
{
    private readonly object gate = new();
    private readonly List<RecordedRequest> requests = new();

    public StandInState()
    {
        SignIn = new SignInStandIn();
        BusinessCentral = new BusinessCentralStandIn(SignIn);
    }

    /// <summary>Microsoft login, FlowAccount token and password-grant token endpoints (issued tokens).</summary>
    public SignInStandIn SignIn { get; }

    /// <summary>RabbitMail: the mails and domains it was sent.</summary>
    public RabbitMailStandIn RabbitMail { get; } = new();

    /// <summary>Client Portal: token → client, api key; billing lives in BillingState.Instance (ClientPortal.Billing).</summary>
    public ClientPortalStandIn ClientPortal { get; } = new();

    /// <summary>Gofive Core integration: LINE tenants and FlowAccount cron settings.</summary>
    public GofiveCoreStandIn GofiveCore { get; } = new();

    /// <summary>HR (empeo) "Profile": the profile of each bearer token.</summary>
    public HrProfileStandIn HrProfiles { get; } = new();

    /// <summary>Business Central: companies per tenant and webhook subscriptions.</summary>
    public BusinessCentralStandIn BusinessCentral { get; }

    public ShopeeStandIn Shopee { get; } = new();

    public LazadaStandIn Lazada { get; } = new();

    /// <summary>ebXML gateway: the trader status posts.</summary>
    public EbXmlGatewayStandIn EbXml { get; } = new();

    /// <summary>Background job service: the triggered job ids.</summary>
    public BackgroundJobStandIn BackgroundJobs { get; } = new();

    /// <summary>Every request the server received, oldest first.</summary>
    public IReadOnlyList<RecordedRequest> Requests
    {
        get { lock (gate) { return requests.ToList(); } }
    }

    internal void Record(RecordedRequest request)
    {
        lock (gate) { requests.Add(request); }
    }

    /// <summary>Empties every stand-in (billing included) and the request log.</summary>
    public void Reset()
    {
        lock (gate) { requests.Clear(); }
        SignIn.Reset();
        RabbitMail.Reset();
        ClientPortal.Reset();
        GofiveCore.Reset();
        HrProfiles.Reset();
        BusinessCentral.Reset();
        Shopee.Reset();
        Lazada.Reset();
        EbXml.Reset();
        BackgroundJobs.Reset();
    }

    public void LoadJsonFile(string path) => LoadJson(File.ReadAllText(path));

    /// <summary>
    /// Adds the data of a JSON document to the state. Sections (all optional):
    /// "signIn": {"clients": {"clientId": "secret"}, "users": {"username": "password"}},
    /// "rabbitMail": {"apiKey"}, "clientPortal": {"apiKey", "tokens": {"token": clientId}},
    /// "gofiveCore", "hrProfiles", "businessCentral", "shopee", "lazada" (see each stand-in's Load).
    /// Billing (subscriptions, balances) is set by tests only.
    /// </summary>
    public void LoadJson(string json)
    {
        var root = JObject.Parse(json);

        if (StandInHttp.Get(root, "signIn") is JObject signIn)
        {
            foreach (var client in (StandInHttp.Get(signIn, "clients") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                SignIn.RegisterClient(client.Name, client.Value.ToString());
            }

            foreach (var user in (StandInHttp.Get(signIn, "users") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                SignIn.RegisterUser(user.Name, user.Value.ToString());
            }
        }

        if (StandInHttp.Get(root, "rabbitMail") is JObject rabbitMail)
        {
            RabbitMail.ApiKey = StandInHttp.GetString(rabbitMail, "apiKey") ?? RabbitMail.ApiKey;
        }

        if (StandInHttp.Get(root, "clientPortal") is JObject clientPortal)
        {
            ClientPortal.ApiKey = StandInHttp.GetString(clientPortal, "apiKey") ?? ClientPortal.ApiKey;
            foreach (var token in (StandInHttp.Get(clientPortal, "tokens") as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                ClientPortal.SetClientForToken(token.Name, token.Value.Value<int>());
            }
        }

        GofiveCore.Load(StandInHttp.Get(root, "gofiveCore") as JObject);
        HrProfiles.Load(StandInHttp.Get(root, "hrProfiles") as JObject);
        BusinessCentral.Load(StandInHttp.Get(root, "businessCentral") as JObject);
        Shopee.Load(StandInHttp.Get(root, "shopee") as JObject);
        Lazada.Load(StandInHttp.Get(root, "lazada") as JObject);
    }
}
