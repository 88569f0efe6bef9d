/*
 * Pairs an application id with the authenticating user for a conditional access check.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Requests;

public class ConditionalAccessRequest
{
    public int ApplicationId { get; set; }
    public AuthenticationUser AuthenticationUser { get; set; }
}
