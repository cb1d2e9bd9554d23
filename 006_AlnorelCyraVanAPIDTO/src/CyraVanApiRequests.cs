/*
 * An empty request base, and a response base whose Result defaults to false.
 */
namespace Alnorel.CyraVan.API.DTO;

public abstract class RequestBase
{
}

public abstract class ResponseBase
{
    public bool Result { get; set; } = false;
}
