/*
 * Holds a delegate either strongly or weakly. A weak reference keeps only the delegate's target
 * weakly, so the subscriber can be collected; Target then rebuilds the delegate while the target
 * lives, and gives null once it is gone. A delegate of a static method has no target and is always
 * held.
 */
namespace BraneTro.DataSource
{
    using System;
    using System.Reflection;

    public class DelegateReference : IDelegateReference
    {
        private readonly Delegate m_delegate;
        private readonly WeakReference m_weakTarget;
        private readonly MethodInfo m_method;
        private readonly Type m_delegateType;

        public DelegateReference(Delegate @delegate, bool keepReferenceAlive)
        {
            if (@delegate == null)
                throw new ArgumentNullException(nameof(@delegate));

            if (keepReferenceAlive || @delegate.Target == null)
            {
                m_delegate = @delegate;
            }
            else
            {
                m_weakTarget = new WeakReference(@delegate.Target);
                m_method = @delegate.Method;
                m_delegateType = @delegate.GetType();
            }
        }

        public Delegate Target
        {
            get
            {
                if (m_delegate != null)
                    return m_delegate;
                var target = m_weakTarget.Target;
                return target == null ? null : Delegate.CreateDelegate(m_delegateType, target, m_method);
            }
        }
    }
}
