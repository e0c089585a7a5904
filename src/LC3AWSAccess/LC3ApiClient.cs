namespace LC3AWSAccess
{
    class LC3ApiClient
    {
        // Cognito identity pool, in the form "region:GUID". This is a placeholder: the product's
        // own pool id is not part of this source.
        public const string POOL_ID = "ap-northeast-1:00000000-0000-0000-0000-000000000000";
    }
}
