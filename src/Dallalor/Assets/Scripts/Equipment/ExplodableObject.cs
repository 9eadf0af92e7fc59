/*
 * Explode fires the serialized event and then applies each listed SettingChange to the assigned
 * SettingsList, in list order.
 */
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core.DataObjects;
using UnityEngine.Events;

namespace Dallalor.Equipment
{
    public class ExplodableObject : MonoBehaviour
    {
        [SerializeField] private SettingsList instanceSettings;
        [SerializeField] private UnityEvent explodeEvent;
        [SerializeField] private List<SettingChange> settingChanges;

        public void Explode()
        {
            if(explodeEvent != null)
                explodeEvent.Invoke();

            foreach (var change in settingChanges)
                instanceSettings.Set(change);
        }
    }
}
