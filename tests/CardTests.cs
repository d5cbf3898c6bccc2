/*
 * Exercises the card listing and signing endpoints of the running service over HTTP through the
 * shared fixture's client. ListCards fetches the list, requires its success flag and keeps only
 * entries whose label has the card prefix, while Sign posts the four-field body the sign endpoint
 * reads. The tests check the listed cards, verify each returned signature against the returned
 * certificate, map malformed requests to status codes, and confirm that a file which is no library
 * does not break listing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

/// <summary>
/// Joining the named collection gives these tests the same single service process as the other
/// classes, and xUnit runs tests of one collection one after another, not in parallel.
/// </summary>
[Collection("servis")]
public class CardTests(ServiceFixture service)
{
    async Task<JsonElement[]> ListCards()
    {
        using var list = JsonDocument.Parse(await service.Http.GetStringAsync("/api/list"));
        Assert.True(list.RootElement.GetProperty("success").GetBoolean());
        // Clone copies each element out of the document, which is disposed when the method
        // returns; entries without the label prefix are dropped.
        return list.RootElement.GetProperty("data").EnumerateArray()
            .Where(d => d.GetProperty("label").GetString().StartsWith("ImzaKart")).Select(d => d.Clone()).ToArray();
    }

    /// <summary>
    /// The anonymous type's property names become the JSON field names, so renaming a parameter
    /// changes the request body.
    /// </summary>
    Task<HttpResponseMessage> Sign(string challenge, string driverPath, ulong slotId, string pin) =>
        service.Http.PostAsJsonAsync("/api/sign", new { challenge, driverPath, slotId, pin });

    [Fact]
    public async Task List_GivesBothStandInCardsWithTrimmedLabels()
    {
        var cards = await ListCards();
        Assert.Equal(["ImzaKart1", "ImzaKart2"], cards.Select(c => c.GetProperty("label").GetString()).Order());
        Assert.All(cards, c => Assert.Equal(ServiceFixture.Driver, c.GetProperty("driverPath").GetString()));
        // Two distinct slot ids show the cards sit in separate slots, which is what the sign
        // endpoint selects by.
        Assert.Equal(2, cards.Select(c => c.GetProperty("slotId").GetUInt64()).Distinct().Count());
    }

    [Fact]
    public async Task Sign_SignatureVerifiesWithReturnedCertificate()
    {
        // The non-ASCII characters check that the service signs the UTF-8 bytes of the text, the
        // same encoding the verification below uses.
        const string challenge = "İmza doğrulaması: şçğüöı";
        var cards = await ListCards();
        Assert.NotEmpty(cards);
        // ImzaKart2 holds two key pairs and the token returns its objects in no fixed order, so
        // each card signs several times.
        foreach (var card in cards.SelectMany(c => Enumerable.Repeat(c, 8)))
        {
            using var response = await Sign(challenge, ServiceFixture.Driver, card.GetProperty("slotId").GetUInt64(), "1234");
            response.EnsureSuccessStatusCode();
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(body.RootElement.GetProperty("certificate").GetString()));
            // The certificate subject must name the card that was asked for, tying the certificate
            // to the slot.
            Assert.Equal("CN=" + card.GetProperty("label").GetString(), certificate.Subject);
            // Checks an RSA PKCS#1 v1.5 signature with SHA-256 over the challenge bytes.
            Assert.True(certificate.GetRSAPublicKey().VerifyData(Encoding.UTF8.GetBytes(challenge),
                Convert.FromBase64String(body.RootElement.GetProperty("signature").GetString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    [Fact]
    public async Task Sign_RefusesBadRequests()
    {
        var slotId = (await ListCards())[0].GetProperty("slotId").GetUInt64();
        // A JSON null body carries no request object and must be refused with 400.
        using var nullBody = await service.Http.PostAsync("/api/sign", new StringContent("null", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, nullBody.StatusCode);
        // A driver path other than the one the listing reported is refused with 400, even for an
        // existing slot.
        using var unknownDriver = await Sign("x", "/usr/lib/softhsm/libsofthsm2.so", slotId, "1234");
        Assert.Equal(HttpStatusCode.BadRequest, unknownDriver.StatusCode);
        // ulong.MaxValue matches no listed slot, so the service answers 404.
        using var noCard = await Sign("x", ServiceFixture.Driver, ulong.MaxValue, "1234");
        Assert.Equal(HttpStatusCode.NotFound, noCard.StatusCode);
        using var wrongPin = await Sign("x", ServiceFixture.Driver, slotId, "0000");
        // A wrong PIN comes back as 500 with the PKCS#11 error code name in the body.
        Assert.Equal(HttpStatusCode.InternalServerError, wrongPin.StatusCode);
        Assert.Contains("CKR_PIN_INCORRECT", await wrongPin.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task List_SkipsProbedFileThatIsNoPkcs11Library()
    {
        const string broken = "/usr/local/lib/libnmsp11.so";
        // Needs write access to that directory; the file is removed in finally so later tests
        // never see it, even when the count check fails.
        File.WriteAllText(broken, "no PKCS#11 library");
        try { Assert.Equal(2, (await ListCards()).Length); }
        finally { File.Delete(broken); }
    }
}
