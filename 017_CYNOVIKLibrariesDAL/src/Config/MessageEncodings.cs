/*
 * Reads and writes message encoding records through the cnfg_MessageEncodings_* stored procedures,
 * building a Dapper DynamicParameters set for each call. The read methods add only the optional
 * arguments that were supplied and map rows through the private Query helper, which takes a
 * connection from the base class for each call and loads the results into a list. Insert, Update
 * and Delete each wrap their procedure call in a required TransactionScope, which joins any
 * ambient transaction. Every write is stamped with the current user given at construction, and
 * Insert and Update share the parameters built by CreateDefaultInsertUpdateParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace CYNOVIK.Libraries.DAL.Config
{	
	public class MessageEncodings : Base.DataAccess
    {
		public MessageEncodings(string connectionString, string currentUser)
            : base(connectionString, currentUser) { }
		

		public int CountAll(bool includeDeleted, string filter = "")
		{
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);
			// The filter is sent only when it is non-empty, so otherwise the procedure uses its
			// own default; a filter of only spaces is still passed on.
			if (!string.IsNullOrEmpty(filter))
				p.Add("@filter", filter);

			return Count(p, "cnfg_MessageEncodings_CountAll");
		}
		public List<Model.Config.MessageEncoding> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			var p = new DynamicParameters();
			p.Add("@includeDeleted", includeDeleted);
			p.Add("@numberOfItems", numberOfItems);
			p.Add("@page", page);
			if (!string.IsNullOrEmpty(filter))
				p.Add("@filter", filter);
			// Unlike filter, an orderBy of only spaces is left out, so "  " keeps the procedure's
			// default ordering.
			if (!string.IsNullOrWhiteSpace(orderBy))
				p.Add("@orderBy", orderBy);

			return Query(p, "cnfg_MessageEncodings_SelectAll");
		}


		public Model.Config.MessageEncoding SelectById(int messageEncodingId)
		{
			var p = new DynamicParameters();
			p.Add("@messageEncodingId", messageEncodingId);

			// Returns null when no row has this id.
			return Query(p, "cnfg_MessageEncodings_SelectById").FirstOrDefault();
		}
		
		public Model.Config.MessageEncoding SelectByName(string name)
		{
			var p = new DynamicParameters();
			p.Add("@name", name);

			return Query(p, "cnfg_MessageEncodings_SelectByName").FirstOrDefault();
		}

		public Model.Config.MessageEncoding SelectByPluginGUID(Guid pluginGUID)
		{
			var p = new DynamicParameters();
			p.Add("@pluginGUID", pluginGUID);

			return Query(p, "cnfg_MessageEncodings_SelectByPluginGUID").FirstOrDefault();
		}


		/// <summary>
		/// Inserts a new record
		/// </summary>
		/// <returns>Model.MessageEncoding</returns>
		public virtual Model.Config.MessageEncoding Insert(Model.Config.MessageEncoding messageEncoding, Guid correlationId)
		{
			using (var unitOfWork = GetSqlConnection())
			{
				var p = CreateDefaultInsertUpdateParameters(messageEncoding, correlationId);
				using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required))
				{
					// First throws if the insert procedure returns no row. The returned row
					// replaces the argument, so the caller gets the database's version of the
					// record.
					messageEncoding = unitOfWork.Query<Model.Config.MessageEncoding>("cnfg_MessageEncodings_Insert", p, commandType: System.Data.CommandType.StoredProcedure).First();
					scope.Complete();
				}
			}
			return messageEncoding;
		}
		
		/// <summary>
		/// Updates an existing record
		/// </summary>
		/// <returns>Model.MessageEncoding</returns>
		public Model.Config.MessageEncoding Update(Model.Config.MessageEncoding messageEncoding, Guid correlationId)
		{
			var p = CreateDefaultInsertUpdateParameters(messageEncoding, correlationId);
			p.Add("@messageEncodingId", messageEncoding.MessageEncodingId);
			// These casts throw InvalidCastException if the model does not implement the
			// interface.
			p.Add("@isActive", ((Model.Config.Interfaces.ConfigActiveDeletedItem)messageEncoding).IsActive);
			p.Add("@isDeleted", ((Model.Config.Interfaces.ConfigDeletedItem)messageEncoding).IsDeleted);
			
			using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required))
			{
				// Returns null if the update procedure returns no row.
				messageEncoding = Query(p, "cnfg_MessageEncodings_Update").FirstOrDefault();
				scope.Complete();
			}
			
			return messageEncoding;
		}

		/// <summary>
		/// Logically deletes a record
		/// </summary>
		public void Delete(Model.Config.MessageEncoding messageEncoding)
		{
			var p = new DynamicParameters();
			p.Add("@messageEncodingId", messageEncoding.MessageEncodingId);
			// Only the id and the user are passed, with no correlation id.
			p.Add("@domainUser", currentUser);
			
			using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required))
			{
				Execute(p, "cnfg_MessageEncodings_Delete");
				scope.Complete();
			}
		}


		/// <summary>
		/// Insert and Update both use these shared fields, and Update then adds the id and the
		/// active and deleted flags.
		/// </summary>
		private DynamicParameters CreateDefaultInsertUpdateParameters(Model.Config.MessageEncoding messageEncoding, Guid correlationId)
		{
			var p = new DynamicParameters();
			p.Add("@pluginGUID", messageEncoding.PluginGUID);
			p.Add("@name", messageEncoding.Name);
			p.Add("@description", messageEncoding.Description);
			p.Add("@webSite", messageEncoding.WebSite);
			p.Add("@version", messageEncoding.Version);
			p.Add("@domainUser", currentUser);
			p.Add("@correlationId", correlationId);

			return p;
		}

		private List<Model.Config.MessageEncoding> Query(DynamicParameters p, string procedureName)
		{
			using (var unitOfWork = GetSqlConnection())
			{
				// ToList reads every row before the using block disposes the connection, so the
				// returned list stays valid after disposal.
				return unitOfWork.Query<Model.Config.MessageEncoding>(procedureName, p, commandType: System.Data.CommandType.StoredProcedure).ToList();
			}
		}

	}

}
