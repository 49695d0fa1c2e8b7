/*
 * Converts group administration details to and from a flat list of message attachments keyed by
 * Key1, with Key2 holding a list position. The details are a name, a creator, an id, an
 * acknowledgement flag, and lists of added and removed members. Create emits the entries, and
 * Extract rebuilds the object from a message's attachments of the GroupAdminInfo type. Each member
 * list is preceded by a count entry, which Extract uses to check that no member entries are
 * missing or extra.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
//	<feature type="groupAdmin">
//		<name>foo</name>
//		<creator>foo2</creator>
//		<id>111111</id>
//		<added>foo,foo3</added>
//		<removed>foo5</removed>
//	</feature>
	
	public class GroupAdminInfo:MessageAttachmentStructure
	{		
		public List<string> Added { get; set; }
		public List<string> Removed { get; set; }
		public string GroupName { get; set; }
		public string Creator { get; set; }
		public string Id { get; set; }
		public bool RequireAck { get; set; }
		/// <summary>
		/// Both lists start empty so Create can count them, and Extract leaves a list empty when it
		/// finds no usable count entry for it.
		/// </summary>
		public GroupAdminInfo()
		{
			Added = new List<string>();
			Removed = new List<string>();
		}
			
		public static List<MessageAttachment> Create(string messageId,GroupAdminInfo gai)
		{
			List<MessageAttachment> result = new List<MessageAttachment>();
			// Name, creator and id get an entry only when they are set, while the ack entry and
			// both count entries are always written.
			if(gai.GroupName != null) {
				result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
					IsPartOfMessageList=false,
					IsUserGenerated=false,
					Flag=MessageAttachment.Flags.None,
					MessageId=messageId,
					Key1="name",
					Content=gai.GroupName});
			}
			
			if(gai.Creator != null) {
				result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
					IsPartOfMessageList=false,
					IsUserGenerated=false,
					Flag=MessageAttachment.Flags.None,
					MessageId=messageId,
					Key1="creator",
					Content=gai.Creator});
			}
			
			if(gai.Id != null) {
				result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
					IsPartOfMessageList=false,
					IsUserGenerated=false,
					Flag=MessageAttachment.Flags.None,
					MessageId=messageId,
					Key1="id",
					Content=gai.Id});
			}
							
			result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
				IsPartOfMessageList=false,
				IsUserGenerated=false,
				Flag=MessageAttachment.Flags.None,
				MessageId=messageId,
				Key1="ack",
				Content=gai.RequireAck ? "true":"false"});
			result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
				IsPartOfMessageList=false,
				IsUserGenerated=false,
				Flag=MessageAttachment.Flags.None,
				MessageId=messageId,
				Key1="addednum",
				Content=gai.Added.Count.ToString()});	
			// Each member gets its own entry with its index in Key2; for Added ["a","b"] the
			// output is addednum "2", then added/0 "a" and added/1 "b".
			for(int i=0;i<gai.Added.Count;i++){
				result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
					IsPartOfMessageList=false,
					IsUserGenerated=false,
					Flag=MessageAttachment.Flags.None,
					MessageId=messageId,
					Key1="added",
					Key2=i.ToString(),
					Content=gai.Added[i]});
			}
			
			result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
				IsPartOfMessageList=false,
				IsUserGenerated=false,
				Flag=MessageAttachment.Flags.None,
				MessageId=messageId,
				Key1="removednum",
				Content=gai.Removed.Count.ToString()});	
			for(int i=0;i<gai.Removed.Count;i++){
				result.Add(new MessageAttachment{ Type=MessageAttachment.MessageAttachmentType.GroupAdminInfo,
					IsPartOfMessageList=false,
					IsUserGenerated=false,
					Flag=MessageAttachment.Flags.None,
					MessageId=messageId,
					Key1="removed",
					Key2=i.ToString(),
					Content=gai.Removed[i]});
			}
			
			return result;
		}
		
		public static GroupAdminInfo Extract(Message message){
			IEnumerable<MessageAttachment> attachments=message.Attachments.Where(ma=>ma.Type == MessageAttachment.MessageAttachmentType.GroupAdminInfo);
			GroupAdminInfo gai=new GroupAdminInfo();
			// With no GroupAdminInfo attachments at all, the message carries no such data and null
			// is returned.
			if(attachments.Count() > 0) {
				IEnumerable<MessageAttachment> lookup = attachments.Where(ma=>ma.Key1.Equals("addednum"));
				// The list is read only when exactly one count entry exists; a missing or repeated
				// count leaves Added empty rather than failing.
				if(lookup.Count() == 1){
					try{
						// A non-numeric count throws and lands in the catch, which returns null; a
						// count of 2 against three "added" entries also returns null.
						int addedCount = int.Parse(lookup.ElementAt<MessageAttachment>(0).Content);
						lookup = attachments.Where(ma=>ma.Key1.Equals("added"));
						if(lookup.Count() != addedCount){
							return null;
						}
						gai.Added=new List<string>();
						// Members are taken in attachment order, and the Key2 index written by
						// Create is not consulted.
						foreach(MessageAttachment ma in lookup){
							gai.Added.Add(ma.Content);
						}
					}catch(Exception) {
						return null;
					}
				}
				
				lookup = attachments.Where(ma=>ma.Key1.Equals("removednum"));
				if(lookup.Count() == 1){
					try{
						int removedCount = int.Parse(lookup.ElementAt<MessageAttachment>(0).Content);
						lookup = attachments.Where(ma=>ma.Key1.Equals("removed"));
						if(lookup.Count() != removedCount){
							return null;
						}
						gai.Removed=new List<string>();
						foreach(MessageAttachment ma in lookup){
							gai.Removed.Add(ma.Content);
						}
					}catch(Exception) {
						return null;
					}
				}
				
				lookup = attachments.Where(ma=>ma.Key1.Equals("name"));
				// Single-value fields are likewise read only when exactly one entry carries the
				// key; otherwise they stay null.
				if(lookup.Count() == 1){
					gai.GroupName=lookup.ElementAt<MessageAttachment>(0).Content;
				}
				
				lookup = attachments.Where(ma=>ma.Key1.Equals("creator"));
				if(lookup.Count() == 1){
					gai.Creator=lookup.ElementAt<MessageAttachment>(0).Content;
				}
				
				lookup = attachments.Where(ma=>ma.Key1.Equals("id"));
				if(lookup.Count() == 1){
					gai.Id=lookup.ElementAt<MessageAttachment>(0).Content;
				}
				
				lookup = attachments.Where(ma=>ma.Key1.Equals("ack"));
				if(lookup.Count() == 1){
					// Only the exact text "true" sets the flag; any other content, including
					// "True", leaves it false.
					gai.RequireAck=lookup.ElementAt<MessageAttachment>(0).Content.Equals("true");
				}
				return gai;
			}
			return null;
		}
	}
}
