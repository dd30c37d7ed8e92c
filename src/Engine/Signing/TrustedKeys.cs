/*
 * Public keys built into the launcher, each given as a Base64 modulus and exponent pair with an
 * identifying label. Release signatures are checked against keys like these through
 * ReleaseSigner.VerifyAny. ManifestClient.FetchAsync refuses to run with an empty key list.
 */
namespace Launcher.Engine.Signing
{
    public static class TrustedKeys
    {
        /// <summary>
        /// A signature made by any one of these keys is enough to accept a release.
        /// </summary>
        public static readonly TrustedKey[] All = new[]
        {
            new TrustedKey
            {
                // A label for the key. The Base64 strings that follow must stay byte-exact, or the
                // key no longer matches the signatures.
                Id = "primary",
                ModulusB64 = "+vYg1d1Owb4hXiSg+WJ6YN92A0xDyzggBGt7SIWFkgpmW3Oekb9img4UZGxKsRVZzduWQ9jqtARYSB62F4huXn8dDxsnQoxs4APbROMprojP8Ezo2tA0oBV5fTypCQcBEBTka2jKlSlJbZs0WrrSnIwLelGVvoygEn4waNOdPWbnxVVgD61JHKffrMoVnhPq6znELmk1P+EG9dMSl/dYI+B1IMjOrrwx8NFuqSJGTEZIJGxKBnuxmU5FoJQBhRFzApwqiyjCU3rh3qkriwI+YMXhYG3lkKH4W1euD8s1n1O94rkNAh7VkCs2rS59xZ+66/h3bb9PeOmleI99OC6WjDlOP4fzQ43cBv/732u+/yVfvRnGp45aPpK7rboz6okFvL7RLvIYOmJwz+AmDRO13OcKGZ60rAanctMPy0SwhQtOAc1nxL9P3DuVdj3Hh7YVXwwIvayTk0x8QD3uIq1JiQb17p9mKpL1306H3vsphxl6NoNgRjIQWIu2NPouy7Gt",
                ExponentB64 = "AQAB"
            },
            new TrustedKey
            {
                Id = "spare",
                ModulusB64 = "3FuVghtySgeHpXNeZi86NtoebATvNpXV4SHRVUSqAWl2wT7p3s6SROzr2Vqq/x1TZGihcd8D2Csev46JWZkKQsljFEraHw77aeYPaObUr9h94IPho6VcNmgjTumUZODsM9d94ZjybLgW9H67rs0I9m0P7iRIrIwEBVibCT0SxqS3F9dxNXhiklEokcwJGE4rEwN7rJXQKh8lgJaGB6ZI7UqrGKFswQEWhp9jDfL9SVKzZasTjPLDRORxeD4GP7Mj49jOmMZfXClQzT/Ur9VqyK1OFByWlgqDZkDydDmhOnSOHmYLSPFPh57H1NeyYcxOn3fBOlvZ+sQd0Wp0QwivIT6W2N5Rx+EZBnPJl10qc7OdxwO4S8z4/7aQ5Y7DORtvAUgZ+4/HnBuffHwJbPL91J2D8/BssQCHbjpaiyUMQYuAGIgCHXiF5WdsOf+kzbIvpWOYNwC8TuNTDa7mD130rQp2e2kaDGqdR10ka2+Fgocp7taCZsGvfYBjk8eUIckN",
                ExponentB64 = "AQAB"
            }
        };
    }
}
