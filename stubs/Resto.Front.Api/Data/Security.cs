// Stand-in for the iikoFront SDK (Resto.Front.Api): the credentials and user that operations carry.
namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}
