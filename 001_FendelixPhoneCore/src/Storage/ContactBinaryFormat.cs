/*
 * Serialises a Contact to and from tagged binary fields, each identified by an integer from the
 * Format enum. WriteTo writes eight common fields and, for groups, three more. ReadFrom reads the
 * same tags and uses the stored IsGroup flag to choose between the group factory and the
 * plain-contact factory. Because the enum values are the stored tags, renumbering or reordering
 * the members changes how existing saved data is read.
 */
using System.Collections.Generic;
using Fendelix.Phone.Core.Datatypes;
namespace Fendelix.Phone.Core.Storage
{
	public class ContactBinaryFormat
	{
		/// <summary>
		/// Values run from 1 (DisplayName) to 11 (GroupOriginator). New fields belong at the end so
		/// existing tags keep their numbers.
		/// </summary>
		private enum Format
		{
			DisplayName = 1,
			Username,
			DisplayPicTimestamp,
			DisplayPicUri,
			Identifier,
			IsBlocked,
			IsGroup,
			IsInRoster,
			RequireAck,
			GroupMembers,
			GroupOriginator
		}

		/// <summary>
		/// Tags inside each group-member sub-record, numbered separately from Format.
		/// </summary>
		private enum GroupMemberFormat
		{
			MemberId = 1
		}

		public static void WriteTo( Contact contact, BinaryFormatWriter writer )
		{
			writer.WriteField( (int)Format.DisplayName, contact.DisplayName );
			writer.WriteField( (int)Format.Username, contact.Username );
			writer.WriteField( (int)Format.DisplayPicTimestamp, contact.DisplayPicTimestamp );
			writer.WriteField( (int)Format.DisplayPicUri, contact.DisplayPicUri );
			writer.WriteField( (int)Format.Identifier, contact.Identifier );
			writer.WriteField( (int)Format.IsBlocked, contact.IsBlocked );
			writer.WriteField( (int)Format.IsGroup, contact.IsGroup );
			writer.WriteField( (int)Format.IsInRoster, contact.IsInRoster );

			if ( contact.IsGroup )
			{
				writer.WriteField( (int)Format.RequireAck, contact.RequireAck );
				// Each member id is written as its own sub-record through WriteGroupMember.
				writer.WriteFieldList<string>( (int)Format.GroupMembers, contact.GroupMembers, WriteGroupMember );
				writer.WriteField( (int)Format.GroupOriginator, contact.GroupOriginator );
			}
		}

		public static Contact ReadFrom( BinaryFormatReader reader )
		{
			Contact contact = null;

			string displayName;
			string username;
			string displayPicTimestamp;
			string displayPicUri;
			string identifier;
			bool isBlocked;
			bool isGroup;
			bool isInRoster;

			displayName = reader.GetFieldString( (int)Format.DisplayName );
			username = reader.GetFieldString( (int)Format.Username );
			displayPicTimestamp = reader.GetFieldString( (int)Format.DisplayPicTimestamp );
			displayPicUri = reader.GetFieldString( (int)Format.DisplayPicUri );
			identifier = reader.GetFieldString( (int)Format.Identifier );
			isBlocked = reader.GetFieldBool( (int)Format.IsBlocked );
			isGroup = reader.GetFieldBool( (int)Format.IsGroup );
			isInRoster = reader.GetFieldBool( (int)Format.IsInRoster );

			// For groups, the stored username, picture fields and blocked flag are read but not
			// passed to CreateGroup.
			if ( isGroup )
			{
				bool requireAck = reader.GetFieldBool( (int)Format.RequireAck );
				List<string> groupMembers = reader.GetFieldList<string>( (int)Format.GroupMembers, ReadGroupMember );
				string groupOriginator = reader.GetFieldString( (int)Format.GroupOriginator );
				contact = Contact.CreateGroup( identifier, displayName, groupMembers, requireAck, groupOriginator, isInRoster );
			}
			else
			{
				// The group-only fields are not read on this path.
				contact = Contact.CreateContact( identifier, username, displayName, displayPicUri, displayPicTimestamp, isInRoster, isBlocked );
			}

			return contact;
		}

		private static void WriteGroupMember( string memberId, BinaryFormatWriter writer )
		{
			writer.WriteField( (int)GroupMemberFormat.MemberId, memberId );
		}

		private static string ReadGroupMember( BinaryFormatReader reader )
		{
			string memberId = reader.GetFieldString( (int)GroupMemberFormat.MemberId );
			return memberId;
		}
	}
}
