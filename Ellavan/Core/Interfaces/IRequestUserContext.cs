/*
 * Describes the user behind a request: identifiers, name, permission list, employee type and
 * title, locale, language code, an optional session expiry and a client tag, with every member
 * settable.
 */
using System;
using System.Collections.Generic;
using Ellavan.Entities.Core;
using Ellavan.Resources;

namespace Ellavan.Core.Interfaces
{
    public interface IRequestUserContext
    {
		Guid EllavanUserId { get; set; }
		string EllavanUserName { get; set; }
		string MSAID { get; set; }
		Guid EllavanIndividualContactId { get; set; }
		Guid EllavanIndividualContactFacetId { get; set; }
		List<EnumEllavanLoginPermission> Permissions { get; set; }
		EnumEllavanLoginEmployeeType UserType { get; set; }
		EnumEllavanLoginEmployeeTitle UserTitle { get; set; }
		Locale Locale { get; set; }
		string LanguageCode { get; set; }
		/// <summary>
		/// Null when no expiry time is held.
		/// </summary>
		DateTime? SessionExpirationTime { get; set; }
		string ClientTag { get; set; }
    }
}
