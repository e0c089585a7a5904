/*
 * Declares an empty class in the library namespace; it has no members.
 */
namespace LC3AWSAccess
{
    class LC3LiveViewClient
    {
    }
}
