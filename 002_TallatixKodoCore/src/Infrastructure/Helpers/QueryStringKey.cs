namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    /// <summary>
    /// Query parameters of the server API. The member names go into the address as written, so
    /// keep their spelling and casing.
    /// </summary>
    public enum QueryStringKey
    {
        encKey,
        encryptedContent,
        fields,
        from,
        hidden,
        history,
        includesubdirs,
        myKodoUserGuid,
        noContent,
        page,
        pointintime,
        size,
        sortBy,
        tags,
        type,
        userEmail,
        LAST_MODIFIED_DATE,
    }
}
