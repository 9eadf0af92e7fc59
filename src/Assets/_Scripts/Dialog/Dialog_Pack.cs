using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.Core;

namespace Dallalor.Dialog
{
    public class DialogPack
    {
        //This class is the container for grouped dialog and the implied information
        //that comes with them. We'll store our Dialog Points and then in a later parsing
        //stage, we'll link the points together. Mostly just keeping things separate from the game
        //to make it a bit less confusing
        public List<DialogPoint> points = new List<DialogPoint>();
        /// <summary>
        /// Keyed by the full point id; holds exactly the points in the list, since both are only
        /// filled together in Add.
        /// </summary>
        private Dictionary<string, DialogPoint> _lookup = new Dictionary<string, DialogPoint>();
    
        //Add to the list as we go
        public void Add(DialogPoint point)
        {
            // The first point added with an id wins; later points with the same id are dropped
            // with a warning and never reach the list.
            if(_lookup.ContainsKey(point.id))
            {
                WSDebug.LogWarning("A dialog point with ID: " + point.id + " already exists in the system. Duplicate in :" + point.source);
                return;
            }
            points.Add(point);
            _lookup.Add(point.id, point);
            
        }
        public void AddRange(List<DialogPoint> points)
        {
            foreach(DialogPoint p in points)
            {
                Add(p);
            }
        }
        /// <summary>
        /// Run only after every point has been added, because ids are resolved against the lookup
        /// as it stands now. Running it twice appends the next points again.
        /// </summary>
        public void LinkPoints()
        {
            //STEP 1: Cycle through our points and hook up all the associated data (child points, actions, conditions, etc)
            foreach(DialogPoint p in points)
            {
                //NEXT POINTS
                if(p.nPoints != null)
                {
                    foreach(string point in p.nPoints)
                    {
                        if(!_lookup.ContainsKey(point))
                        {
                            WSDebug.LogWarning("Couldn't find next point with id: " + point + " in dialog point: " + p.id);
                            continue;
                        }
                        // Next points keep the order of nPoints; unknown ids are skipped, so the
                        // list can be shorter than nPoints.
                        p.nextPoints.Add(_lookup[point]);
                    }
                }
                
                //AUTO POINT
                if(!string.IsNullOrEmpty(p.nAutoPoint))
                {
                    if(!_lookup.ContainsKey(p.nAutoPoint))
                    {
                        WSDebug.LogWarning("Couldn't find next auto-flow point with id: " + p.nAutoPoint + " in dialog point: " + p.id);
                    }
                    else
                    {
                        p.autoNextPoint = _lookup[p.nAutoPoint];
                    }
                }

                //ACTIONS
                if(p.actions != null)
                {
                    foreach(DialogAction action in p.actions)
                    {
                        foreach(KeyValuePair<string, string> pair in action.resultPointStrings)
                        {
                            DialogAction.Result result = DialogAction.Result.failed;
                            try
                            {
                                // Case-insensitive, so "Success" and "success" map to the same
                                // Result. A key that is not a Result name throws and that pair is
                                // skipped.
                                result = (DialogAction.Result)System.Enum.Parse(typeof(DialogAction.Result), pair.Key, true);
                            }
                            catch
                            {
                                WSDebug.LogWarning("Trying to hook up action results failed on point: " + p.id + " in file: " + p.source);
                                continue;
                            }
                            if(!_lookup.ContainsKey(pair.Value))
                            {
                                WSDebug.LogWarning("Couldn't find " + result.ToString() + " result point with id: " + pair.Value + " in dialog point: " + p.id);
                                continue;
                            }
                            // Dictionary keys are unique and this key was just found, so toAdd
                            // holds exactly one entry and Random.Range(0, 1) always returns index
                            // 0.
                            var toAdd = _lookup.Where(t => t.Key == pair.Value).ToList();
                            action.resultPoints.Add(result, toAdd[Random.Range(0, toAdd.Count)].Value);                            
                        }
                    }
                }
            }
        }
    }
}
