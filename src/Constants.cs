/*
 * Fixed identifiers shared across the integration. DefaultDocumentType is the fallback when no
 * type mapping exists, SysEntitySchemaId and NotificationTypeId are stamped on every Reminding,
 * and defaultApiUrl is a base Diadoc API address.
 */
using System;

namespace Talneren.Diadoc;

internal class Constants
{
    public static readonly Guid FileType = new Guid("529BC2F8-0EE0-DF11-971B-001D60E938C6");
    public static readonly Guid SettingsId = new Guid("6eaded8a-b796-4083-a183-bbae4fb6dc31");
    public static readonly Guid DefaultDocumentType = new Guid("79908c5a-1be5-4130-827c-465c12822b0e");
    public static readonly Guid DefaultOwner = new Guid("410006e1-ca4e-4502-a9ec-e54d922d2c00");
    public static readonly Guid DocumentType = new Guid("2CB5CAC1-1523-E011-A94A-00155D043204");
    public static readonly Guid SysEntitySchemaId = new Guid("8B33B6B2-19F7-4222-9161-B4054B3FBB09");
    public static readonly Guid NotificationTypeId = new Guid("685E7149-C015-4A4D-B4A6-2E5625A6314C");
    public static readonly string defaultApiUrl = "https://diadoc-api.kontur.ru";
}
