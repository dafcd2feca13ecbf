/*
 * Keeps a lazily created singleton that subscribes to the UI event manager in interactive sessions
 * and holds a list of extra data references filled by callers. On a selection event from a project
 * schematic view whose workspace layout is "Schematic", it removes any properties those references
 * have in the shared DataReferenceTableModel. It then clears the list, unsubscribes and drops the
 * singleton, so the next GetInstance builds and subscribes a fresh one.
 */
using Melmedex.Core.DataModel;
using Melmedex.Core.Events;
using Melmedex.ProjectSchematic.View;
using Melmedex.UI;
using Melmedex.UI.Views;
using System.Collections.Generic;

namespace Melmedex.Simulation.GUI
{
    internal class RefreshIssueEventHandler : IEventObserver, IEventFilter
    {
        private static RefreshIssueEventHandler _instance;
        /// <summary>
        /// Guards against subscribing or unsubscribing twice; both calls do nothing outside
        /// interactive runs.
        /// </summary>
        private bool _listeningToEvents;
        private readonly List<DataReference> _additionalDataReferences = new List<DataReference>();

        private RefreshIssueEventHandler()
        {
            StartListeningToEvents();
        }

        internal static RefreshIssueEventHandler GetInstance()
        {
            return _instance ?? (_instance = new RefreshIssueEventHandler());
        }

        /// <summary>
        /// Returns the live list, so callers add references to it directly. The handler acts only
        /// while the list is non-empty.
        /// </summary>
        public List<DataReference> AdditionalDataReferences
        {
            get
            {
                return _additionalDataReferences;
            }
        }

        private void StartListeningToEvents()
        {
            if (!_listeningToEvents && UIManager.IsRunningInteractively)
            {
                UIManager.Instance.EventManager.Subscribe(this);
                _listeningToEvents = true;
            }
        }

        internal void StopListeningToEvents()
        {
            if (_listeningToEvents && UIManager.IsRunningInteractively)
            {
                UIManager.Instance.EventManager.Unsubscribe(this);
                _listeningToEvents = false;
            }
        }

        public void Receive(IEvent eventInformation)
        {
            HandleSelectionEvent(eventInformation);
        }

        private void HandleSelectionEvent(IEvent eventInformation)
        {
            // Events other than UISelectionEvent, and selections outside a ProjectSchematicView,
            // are ignored.
            var e = eventInformation as UISelectionEvent;
            if (e == null)
                return;

            var psView = e.View as ProjectSchematicView;
            if (psView == null)
                return;

            // With an empty list the event is ignored and the handler keeps listening.
            if (_additionalDataReferences.Count == 0)
                return;

            if (e.View.Workspace.Layout == "Schematic")
            {
                foreach (var dataReference in _additionalDataReferences)
                {
                    if (DataReferenceTableModel.Instance.HasProperties(dataReference))
                    {
                        DataReferenceTableModel.Instance.RemoveProperties(dataReference);
                    }
                }

                _additionalDataReferences.Clear();
                StopListeningToEvents();
                _instance = null;
            }
        }

        public bool IsMatch(IEvent eventInformation)
        {
            return false;
        }
    }

}
