// Stand-in for CognitoAWSCredentials of the AWSSDK.CognitoIdentity package, which the package
// registry does not serve; Cognito identity pools are a sign-in service and are not rebuilt here.
// It takes no credentials from the identity pool: the pool id and region are ignored, and the
// credentials come from the environment variables AWS_ACCESS_KEY_ID and AWS_SECRET_ACCESS_KEY.
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : EnvironmentVariablesAWSCredentials
    {
        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
        }
    }
}
