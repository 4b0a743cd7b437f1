/*
 * Message shapes for travel between farms. A request names a travel kind and a target owner. A
 * reply carries an error, a farm list, or a destination with tile coordinates. RequestRules checks
 * an incoming request and returns the first error text, or null when the request passes.
 */
using System;
using System.Collections.Generic;

namespace MultiFarm.Core;

public sealed class FarmRequest {
  public int Version { get; set; } = Protocol.Version;
  public string RequestId { get; set; } = "";
  public TravelKind Kind { get; set; }
  public long TargetOwner { get; set; }
}

public sealed class FarmInfo {
  public long OwnerId { get; set; }
  public string OwnerName { get; set; } = "";
  public string FarmName { get; set; } = "";
  public bool Online { get; set; }
  public string HomeName { get; set; } = "";
}

public sealed class FarmReply {
  public int Version { get; set; } = Protocol.Version;
  public string RequestId { get; set; } = "";
  public bool Success { get; set; }
  public string Error { get; set; } = "";
  public bool AdmissionPending { get; set; }
  public List<FarmInfo> Farms { get; set; } = new();
  public string? Destination { get; set; }
  public int X { get; set; }
  public int Y { get; set; }
  public bool IsStructure { get; set; }
}

public static class RequestRules {
  public static string? Validate(FarmRequest request, bool visitsEnabled) {
    if (request.Version != Protocol.Version) return "Protocol version mismatch.";
    // The "N" format needs exactly 32 hex digits with no hyphens or braces, so an empty ID fails.
    if (!Guid.TryParseExact(request.RequestId, "N", out _))
      return "Invalid request ID.";
    // Catches numeric values that deserialize into the enum without matching any named member.
    if (!Enum.IsDefined(typeof(TravelKind), request.Kind))
      return "Unknown travel kind.";
    if (request.Kind == TravelKind.Visit && !visitsEnabled) return "Farm visits are disabled.";
    return null;
  }
}
