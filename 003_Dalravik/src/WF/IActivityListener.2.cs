/*
 * Callbacks for an activity's start, end and error, each given the activity and its
 * ActivityVisitor.
 */
using Dalravik.WF.Activity;
using System;

namespace Dalravik.WF
{
    public interface IActivityListener
    {
        void OnStart(BaseActivity activity, ActivityVisitor v);

        void OnEnd(BaseActivity activity, ActivityVisitor v);

        void OnError(BaseActivity activity, Exception e, ActivityVisitor v);
    }
}
