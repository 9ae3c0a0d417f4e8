/*
 * Links a view-model type to the action that shows its view on an Android activity.
 */
using System;
using Android.App;
using DalbeNia.Emvvm.Base;

namespace DalbeNia.Emvvm.Models
{
    internal class ViewModelMapping
    {
        // Fields

        internal Type ViewModelType;

        internal Action<Activity, ObservableViewModel, bool> NavigateToView;
    }
}
