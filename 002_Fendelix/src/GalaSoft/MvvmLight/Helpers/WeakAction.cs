using System;
using System.Reflection;

namespace GalaSoft.MvvmLight.Helpers
{
    /// <summary>
    /// Stores an Action without causing a hard reference
    /// to be created to the Action's owner. The owner can be garbage collected at any time.
    /// </summary>
    public class WeakAction
    {
        /// <summary>
        /// Stores a hard reference to the Action's target.
        /// </summary>
        private readonly Action _action;

        /// <summary>
        /// Set instead of _action when the action is a public method of the owner itself, so that
        /// no delegate holds the owner; the action is rebuilt on the owner while it is alive.
        /// </summary>
        private readonly MethodInfo _method;

        /// <summary>
        /// Gets the Action associated to this instance.
        /// </summary>
        public Action Action
        {
            get
            {
                if (_method != null)
                {
                    object owner = Target;
                    return owner == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), owner, _method);
                }

                return _action;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Action's owner is still alive, or if it was collected
        /// by the Garbage Collector already.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                // After MarkForDeletion the reference is null, so the action counts as dead and
                // will never run again.
                if (_reference == null)
                {
                    return false;
                }

                return _reference.IsAlive;
            }
        }

        /// <summary>
        /// Gets the Action's owner, or null if it is no longer referenced.
        /// </summary>
        public object Target
        {
            get
            {
                if (_reference == null)
                {
                    return null;
                }

                return _reference.Target;
            }
        }

        /// <summary>
        /// Stores a WeakReference to the Action's owner.
        /// </summary>
        private System.WeakReference _reference;

        /// <summary>
        /// Initializes a new instance of the WeakAction class.
        /// The Action will be associated with the owner only by a weak reference, which prevents a circular reference
        /// between the two.
        /// </summary>
        /// <param name="target">The Action's owner.</param>
        /// <param name="action">The target method of the Action.</param>
        public WeakAction(
            object target,
            Action action)
        {
            // Only the owner is held weakly. A delegate to an instance method keeps its target
            // alive, so an action on the owner itself is kept as its method when Silverlight lets
            // it be called by reflection (a public method of a public type); any other action is
            // a strong reference.
            _reference = new WeakReference(target);
            if (IsOwnPublicMethod(target, action))
            {
                _method = action.Method;
            }
            else
            {
                _action = action;
            }
        }

        /// <summary>
        /// True when action is a public instance method, of a public type, called on target itself.
        /// </summary>
        protected static bool IsOwnPublicMethod(object target, Delegate action)
        {
            return action != null
                && target != null
                && ReferenceEquals(action.Target, target)
                && action.Method.IsPublic
                && (action.Method.DeclaringType.IsPublic || action.Method.DeclaringType.IsNestedPublic);
        }

        /// <summary>
        /// Executes the Action.
        /// </summary>
        public void Execute()
        {
            Action action = Action;
            if (action != null
                && IsAlive)
            {
                // Runs only while the owner is still alive; otherwise the call does nothing.
                action();
            }
        }

        /// <summary>
        /// Set the reference to null.
        /// </summary>
        public void MarkForDeletion()
        {
            _reference = null;
        }
    }
    
    /// <summary>
    /// Stores an Action without causing a hard reference
    /// to be created to the Action's owner. The owner can be garbage collected at any time.
    /// <para>Same as base WeakAction, but accepts a parameter as requested by RelayCommands.</para>
    /// </summary>
    public class WeakAction<T> : WeakAction, IExecuteWithObject
    {
        /// <summary>
        /// Stores a hard reference to the Action's target.
        /// </summary>
        private readonly Action<T> _action;

        /// <summary>
        /// Set instead of _action when the action is a public method of the owner itself, as in
        /// the base class.
        /// </summary>
        private readonly MethodInfo _method;

        /// <summary>
        /// Gets the Action associated to this instance.
        /// </summary>
        public new Action<T> Action
        {
            get
            {
                if (_method != null)
                {
                    object owner = Target;
                    return owner == null ? null : (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), owner, _method);
                }

                return _action;
            }
        }

        /// <summary>
        /// Initializes a new instance of the WeakAction class.
        /// The Action will be associated with the owner only by a weak reference, which prevents a circular reference
        /// between the two.
        /// </summary>
        /// <param name="target">The Action's owner.</param>
        /// <param name="action">The target method of the Action.</param>
        public WeakAction(
            object target,
            Action<T> action)
            : base(target, null)
        {
            if (IsOwnPublicMethod(target, action))
            {
                _method = action.Method;
            }
            else
            {
                _action = action;
            }
        }

        /// <summary>
        /// Executes the Action.
        /// </summary>
        public new void Execute()
        {
            Action<T> action = Action;
            if (action != null
                && IsAlive)
            {
                // Called without an argument, the action gets default(T), which is null for
                // reference types and zero for numbers.
                action(default(T));
            }
        }

        /// <summary>
        /// Executes the Action with a given parameter.
        /// </summary>
        /// <param name="parameter">The parameter that will be passed to the
        /// Action during the execution. </param>
        public void Execute(T parameter)
        {
            Action<T> action = Action;
            if (action != null
                && IsAlive)
            {
                action(parameter);
            }
        }

        /// <summary>
        /// Executes the Action with a parameter that is cast to T.
        /// </summary>
        /// <param name="parameter">The parameter that will be passed to the
        /// Action during the execution. </param>
        public void ExecuteWithObject(object parameter)
        {
            // A direct cast, so a parameter of the wrong type throws InvalidCastException, and
            // null throws when T is a value type.
            var obj = (T)parameter;
            Execute(obj);
        }
    }
}
