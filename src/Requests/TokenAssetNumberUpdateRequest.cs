namespace ApplicationCore.Requests;

public class TokenAssetNumberUpdateRequest
{
}
