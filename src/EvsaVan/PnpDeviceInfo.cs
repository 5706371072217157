/*
 * Value-equality record holding an id and a name string.
 */
namespace EvsaVan;

internal sealed record PnpDeviceInfo(string id, string name);
