/*
 * Shows a set of settings in a property grid, which is reached only through reflection, and lets
 * editors and converters find the model behind a grid row. SelectSettings wraps the settings in a
 * CustomTypeDescriptor and assigns it to SelectedObject, or only refreshes the grid when the same
 * settings are already shown. The reflected invokers are cached in static fields on first use and
 * reused for every later grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace SignalStudio
{
    /// <summary>
    /// Property grid extensions.
    /// </summary>
    public static class PropertyGridExtensions
    {
        /// <summary>
        /// The invoker.
        /// </summary>
        static PropertyInvoker s_propertyInvoker;

        /// <summary>
        /// The invoker.
        /// </summary>
        static InvokerBase s_refreshInvoker;

        /// <summary>
        /// Selects the settings.
        /// </summary>
        /// <param name="propertyGrid">Property grid.</param>
        /// <param name="model">Model.</param>
        /// <exception cref="ArgumentOutOfRangeException">Argument out of range exception.</exception>
        public static void SelectSettings(this Component propertyGrid, ModelBase model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // SortedSettings gives the order in which CustomTypeDescriptor creates its property
            // descriptors.
            propertyGrid.SelectSettings(model.SortedSettings());
        }

        /// <summary>
        /// Selects the settings.
        /// </summary>
        /// <param name="propertyGrid">Property grid.</param>
        /// <param name="settings">Settings.</param>
        /// <exception cref="ArgumentNullException">Argument null exception.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Argument out of range exception.</exception>
        public static void SelectSettings(this Component propertyGrid, IEnumerable<Setting> settings)
        {
            if (propertyGrid == null)
            {
                throw new ArgumentNullException("propertyGrid");
            }

            // The grid is checked by class name only, so any Component whose type is named
            // PropertyGrid is accepted. The reflection lookups below then expect SelectedObject
            // and Refresh members.
            if (propertyGrid.GetType().Name != "PropertyGrid")
            {
                throw new ArgumentOutOfRangeException("propertyGrid");
            }

            if (settings == null)
            {
                settings = Enumerable.Empty<Setting>();
            }

            if (s_propertyInvoker == null)
            {
                // The invoker is built from the type of the first grid passed in and kept for all
                // later calls.
                s_propertyInvoker = PropertyItem.CreateInvoker(propertyGrid.GetType().GetProperty("SelectedObject"));
            }

            if (s_propertyInvoker == null)
            {
                return;
            }

            var descriptor = s_propertyInvoker.GetValue(propertyGrid) as CustomTypeDescriptor;

            // When the current descriptor wraps the same enumerable, or the same Setting instances
            // in the same order, an unchanged selection only triggers Refresh instead of replacing
            // SelectedObject. SequenceEqual enumerates both sequences to decide this.
            if (descriptor != null &&
                (descriptor.Target == settings ||
                descriptor.Target.SequenceEqual(settings, new SettingEqualityComparer())))
            {
                if (s_refreshInvoker == null)
                {
                    s_refreshInvoker = MethodItem.CreateInvoker(propertyGrid.GetType().GetMethod("Refresh"));
                }

                if (s_refreshInvoker == null)
                {
                    return;
                }

                s_refreshInvoker.Invoke(propertyGrid);
            }
            else
            {
                s_propertyInvoker.SetValue(propertyGrid, new CustomTypeDescriptor(settings));
            }
        }

        class SettingEqualityComparer : EqualityComparer<Setting>
        {
            public override bool Equals(Setting x, Setting y)
            {
                // Identity, not value equality, decides whether two settings lists match.
                return ReferenceEquals(x, y);
            }

            public override int GetHashCode(Setting obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Gets the model from the context.
        /// </summary>
        /// <returns>The model.</returns>
        /// <param name="context">Context.</param>
        /// <typeparam name="T">The model type parameter.</typeparam>
        public static T Model<T>(this ITypeDescriptorContext context) where T : ModelBase
        {
            if (context == null)
            {
                return null;
            }

            var customTypeDescriptor = context.Instance as ICustomTypeDescriptor;

            if (customTypeDescriptor == null || context.PropertyDescriptor == null)
            {
                return null;
            }

            // CustomTypeDescriptor answers with the Setting's Owner for its own descriptors and
            // with its Target list otherwise, so the cast to T yields null for rows that are not
            // SettingPropertyDescriptors.
            var model = customTypeDescriptor.GetPropertyOwner(context.PropertyDescriptor) as T;

            return model;
        }
    }
}
