/*
 * Runs a cascading delete of a root data object inside a shared transaction. DeleteAsync joins the
 * transaction and locks out commits while the work runs. It then resets the per-transaction
 * DeleteStack and hands off to TraverseAsync. TraverseAsync repeats traversal passes until the
 * stack reports the root resolved, and throws when a pass records blockers. Then, unless a dry run
 * was requested, it deletes each resolved entity through that entity's data provider. The stack is
 * kept in the transaction's Parameters dictionary, so Init must run before any member that reads
 * Transaction.
 */
using QuaraDor.Practices.ExceptionHandling;
using QuaraDor.Practices.ORMSupportClasses;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer
{
    public class DeleteResolver : IDataProviderDeleteStrategy
    {
        private IHttpContextAccessor _httpContextAccessor;
        private ITransactionProvider _transactionProvider;
        private IEntityDataProvider _entityDataProvider;

        public DeleteResolver(IHttpContextAccessor httpContextAccessor, ITransactionProvider transactionProvider, IEntityDataProvider entityDataProvider)
        {
            _httpContextAccessor = httpContextAccessor;
            _transactionProvider = transactionProvider;
            _entityDataProvider = entityDataProvider;
        }

        public IDataProviderTransaction Transaction { get; private set; }

        /// <summary>
        /// Reuses the stack stored under the DeleteStack key, or resolves one from the current
        /// request's services and stores it, so later reads in the same transaction share it;
        /// returns null when the transaction has no parameter dictionary.
        /// </summary>
        public DeleteStack DeleteStack
        {
            get 
            {
                if (this.Transaction.Parameters == null) return null;
                var deleteStack = this.Transaction.Parameters.ContainsKey(ParameterKeys.DeleteStack) ? 
                    this.Transaction.Parameters[ParameterKeys.DeleteStack] as DeleteStack : null;

                if (deleteStack == null)
                {
                    deleteStack = _httpContextAccessor.HttpContext.RequestServices.GetService<DeleteStack>();
                    this.Transaction.Parameters.Add(ParameterKeys.DeleteStack, deleteStack);
                }
                
                return deleteStack;
            }
        }

        /// <summary>
        /// Removing the stored stack makes the following DeleteStack read fetch one from the
        /// request services again, so the root object is set on that stack rather than on one left
        /// by an earlier delete in this transaction.
        /// </summary>
        private void InitDeleteStack(IDataObject rootObject)
        { 
            if (this.Transaction.Parameters == null) return;

            if (this.Transaction.Parameters.ContainsKey(ParameterKeys.DeleteStack))
                this.Transaction.Parameters.Remove(ParameterKeys.DeleteStack);

            this.DeleteStack.RootObject = rootObject;
        }

        public DeletePhase Phase
        {
            get
            {
                return this.DeleteStack.Phase;
            }
        }

        /// <summary>
        /// Unlike DeleteStack, this never creates a stack: it is true only while a stack is stored
        /// and its phase is not Complete.
        /// </summary>
        public bool IsDeleteInProgress 
        { 
            get 
            {
                return 
                    this.Transaction.Parameters != null &&
                    this.Transaction.Parameters.ContainsKey(ParameterKeys.DeleteStack) &&
                    !(this.Transaction.Parameters[ParameterKeys.DeleteStack] as DeleteStack).Phase.Equals(DeletePhase.Complete); 
            } 
        }

        public IDataObject RootObject 
        { 
            get 
            {
                return this.DeleteStack.RootObject;
            } 
        }

        /// <summary>
        /// Implicit when this.IsDryRequest, or actual, when this.DeleteStack.Phase == DeletePhase.Resolving
        /// </summary>
        public bool IsDry
        {
            get
            {
                return 
                    IsDryRequest ||  
                    this.Phase.Equals(DeletePhase.Resolving);
            }
        }

        /// <summary>
        /// Requires the DryDelete parameter to hold a bool when present; it decides whether
        /// TraverseAsync skips the Deleting phase.
        /// </summary>
        private bool IsDryRequest
        {
            get
            {
                return
                    this.Transaction != null &&
                    this.Transaction.Parameters.ContainsKey(ParameterKeys.DryDelete) &&
                    (bool)this.Transaction.Parameters[ParameterKeys.DryDelete];
            }
        }
        
        /// <summary>
        /// Every other member dereferences Transaction, so this must be called first.
        /// </summary>
        public void Init(Dictionary<string, object> parameters)
        {
            this.Transaction = _transactionProvider.GetTransaction(parameters);
        }

        public async Task DeleteAsync(IDataObject rootObject, DataProviderDeleteSettings settings, Dictionary<string, object> parameters)
        {
            // Captured before joining: only a caller that found no transaction in progress
            // commits, so a delete nested in an outer transaction leaves the commit to that
            // transaction.
            bool canCommit = !Transaction.IsTransactionInProgress;
            // Added only when absent so an outer caller's value is kept; it is removed after
            // traversal, before the commit.
            if (!parameters.ContainsKey(ParameterKeys.TransactionCommitLockedOut))
                parameters.Add(ParameterKeys.TransactionCommitLockedOut, true);
            await this.Transaction.JoinAsync(parameters, "DeleteResolver.Delete");
            
            InitDeleteStack(rootObject);

            try
            {
                await this.TraverseAsync(rootObject, settings);

                Transaction.Parameters.Remove(ParameterKeys.TransactionCommitLockedOut);

                if (canCommit)
                {
                    await Transaction.CommitAsync();
                }
            }
            catch
            {
                // Any failure aborts the transaction and rethrows, so LeaveAsync below runs only
                // on success.
                await Transaction.AbortAsync();
                throw;
            }

            await Transaction.LeaveAsync();
        }

        private async Task TraverseAsync(IDataObject rootObject, DataProviderDeleteSettings settings)
        {
            // Each pass restarts from the root; the loop ends only when the root is resolved or
            // ThrowDeleteBlockedAsync throws because the pass recorded blockers.
            while (!this.DeleteStack.IsResolved(rootObject))
            {
                this.DeleteStack.Trace("-------------------------------------------------------------------------------------------------------------------");
                this.DeleteStack.Trace("-- Delete Traversal (single pass strategy) begins...");
                this.DeleteStack.Trace("-------------------------------------------------------------------------------------------------------------------");
                
                this.DeleteStack.BeginTraversal(rootObject);

                // Calls the private overload on the root, which dispatches to the root's own data
                // provider.
                await DeleteAsync(rootObject, settings);

                this.DeleteStack.CascadeResolveAll();
                this.DeleteStack.UnblockResolvedBlockages();

                if (this.DeleteStack.BlockersDuringCurrentTraversal.Any())
                {
                    await this.DeleteStack.ThrowDeleteBlockedAsync();
                }
            }

            this.DeleteStack.Trace("-------------------------------------------------------------------------------------------------------------------");
            this.DeleteStack.Trace("-- Delete Resolution succeeded");
            this.DeleteStack.Trace("-------------------------------------------------------------------------------------------------------------------");

            // In a dry run the resolved set is still computed and the phase still ends at
            // Complete, but nothing is deleted.
            if (!IsDryRequest)
            {
                this.DeleteStack.Phase = DeletePhase.Deleting;

                foreach (var entity in this.DeleteStack.Resolved)
                {
                    try
                    {
                        // ResourceNotFoundException is swallowed so an entity that is already gone
                        // does not stop the loop; any other exception removes the commit lockout
                        // and rethrows into DeleteAsync's catch, which aborts.
                        await this.DeleteAsync(entity, settings);
                    }
                    catch(ResourceNotFoundException)
                    {
                    }
                    catch
                    {
                        Transaction.Parameters.Remove(ParameterKeys.TransactionCommitLockedOut);
                        throw;
                    }
                }
            }

            this.DeleteStack.Phase = DeletePhase.Complete;
            this.DeleteStack.Trace("-------------------------------------------------------------------------------------------------------------------");
            this.DeleteStack.Trace("-- Delete Complete");
            this.DeleteStack.Trace("-------------------------------------------------------------------------------------------------------------------");
        }

        private async Task DeleteAsync(IDataObject entity, DataProviderDeleteSettings settings)
        {
            // The provider is cast to IDataProvider2 and invoked through dynamic; an entity whose
            // provider is not IDataProvider2 is skipped without error.
            dynamic dataProvider = _entityDataProvider.GetDataProviderForEntity(entity) as IDataProvider2;

            if (dataProvider != null)
            {
                await dataProvider.DeleteAsync(entity, settings);
            }
        }
    }
}
