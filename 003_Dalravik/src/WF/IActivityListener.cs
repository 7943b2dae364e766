/*
 * Declares callbacks for an activity's start and end, each also given the ActivityVisitor.
 */
using System;

namespace Dalravik.WF
{
    public interface IActivityListener
    {
        void OnStart(Activity.BaseActivity activity, ActivityVisitor v);
        void OnEnd(Activity.BaseActivity activity, ActivityVisitor v);
        /// <summary>
        /// Also receives the exception reported for that activity.
        /// </summary>
        void OnError(Activity.BaseActivity activity, Exception e, ActivityVisitor v);
    }
}
