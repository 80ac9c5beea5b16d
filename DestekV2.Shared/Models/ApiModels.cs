/*
 * Two plain request models with settable properties; neither validates its identifiers or times.
 */
using System;

namespace DestekV2.Shared.Models;

public sealed class ViewerTicketRequest
{
    public Guid KullaniciId { get; set; }
    public Guid OturumId { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string AgentToken { get; set; } = "";
}

public sealed class OturumBitisGuncelleRequest
{
    public Guid OturumId { get; set; }
    public DateTime Bitis { get; set; }
}
