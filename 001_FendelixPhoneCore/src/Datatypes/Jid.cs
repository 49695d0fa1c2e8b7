/*
 * Represents an address made of node, domain and optional resource, parsed from and printed as
 * "node@domain/resource". FromString splits on the first '@' and then on the first '/', and
 * ToString rebuilds the text. Equality and hashing both go through ToString, so two Jids are equal
 * exactly when their printed forms match.
 */
using System;

namespace Fendelix.Phone.Core.Datatypes
{
	public class Jid
	{
		public Jid( string node, string domain )
			: this( node, domain, null )
		{ }

		public Jid( string node, string domain, string resource )
		{
			this.Node = node;
			this.Domain = domain;
			this.Resource = resource;
		}

		/// <summary>
		/// Returns null for null input or when there is no '@'. For example, "bob@host/phone" gives
		/// node "bob", domain "host" and resource "phone", while "bob@host/" and "bob@host" both
		/// leave the resource null.
		/// </summary>
		public static Jid FromString( string jid )
		{
			Jid result = null;
			string node = null;
			string domain = null;
			string resource = null;
			if ( jid == null )
			{
				return null;
			}

			//first we want: node ; jid = domain/resource
			int index = jid.IndexOf( '@' );
			if ( index >= 0 )
			{
				node = jid.Substring( 0, index );
				jid = jid.Substring( index + 1 );
			}
			else
			{
				node = null;
			}

			//find / char ; domain ; jid = resource
			index = jid.IndexOf( '/' );
			if ( index >= 0 )
			{
				domain = jid.Substring( 0, index );
				jid = jid.Substring( index + 1 );
			}
			else
			{
				domain = jid;
				jid = string.Empty;
			}

			if ( jid.Length > 0 )
			{
				resource = jid;
			}

			if ( node != null && domain != null )
			{
				result = new Jid( node, domain, resource );
			}

			return result;
		}

		/// <summary>
		/// Copy without the resource, so it prints and compares as "node@domain".
		/// </summary>
		public Jid BareJid
		{
			get
			{
				Jid bareJid = new Jid( this.Node, this.Domain );
				return bareJid;
			}
		}

		public string Identifier
		{
			get { return this.Node + "@" + this.Domain; }
		}

		public string Node
		{
			get;
			private set;
		}

		public string Domain
		{
			get;
			private set;
		}

		public string Resource
		{
			get;
			private set;
		}

		public override string ToString()
		{
			return this.Node + "@" + this.Domain + (this.Resource != null ? "/" + this.Resource : string.Empty);
		}

		public override int GetHashCode()
		{
			return this.ToString().GetHashCode();
		}

		/// <summary>
		/// Any object whose ToString matches counts as equal, including a plain string.
		/// </summary>
		public override bool Equals( object obj )
		{
			if ( obj == null )
			{
				return false;
			}
			string thisString = this.ToString();
			string objString = obj.ToString();
			return thisString.Equals( objString );
		}
	}
}
