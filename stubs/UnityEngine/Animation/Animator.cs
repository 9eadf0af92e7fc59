// Stand-in for UnityEngine (not Unity): Animator with parameters, layers, states, transitions, StateMachineBehaviour callbacks and clip events; no poses.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }
    public enum AnimatorConditionMode { If = 1, IfNot = 2, Greater = 3, Less = 4, Equals = 6, NotEqual = 7 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public struct AnimatorStateInfo
    {
        internal int shortHash, pathHash;
        public float normalizedTime;
        public float length;
        public int shortNameHash => shortHash;
        public int fullPathHash => pathHash;
        public bool IsName(string name) => Animator.StringToHash(name) is int h && (h == shortHash || h == pathHash);
    }

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    // An event in a state's clip: at its time (seconds) the Animator calls the function, with the string if given, on its GameObject's components.
    public class AnimationEvent
    {
        public float time;
        public string functionName;
        public string stringParameter;
    }

    // What Unity reads from a controller asset; the host describes it in code.
    public class RuntimeAnimatorController : Object
    {
        public class State
        {
            public string name;
            public int layer;
            public float length = 1f;
            public List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
            public List<AnimationEvent> events = new List<AnimationEvent>();
        }

        public class Condition
        {
            public string parameter;
            public AnimatorConditionMode mode;
            public float threshold;
        }

        public class Transition
        {
            public string from;
            public string to;
            public float exitTime = -1f;
            public List<Condition> conditions = new List<Condition>();
        }

        public List<string> layers = new List<string> { "Base Layer" };
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public List<State> states = new List<State>();
        public List<Transition> transitions = new List<Transition>();
    }

    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }
        public bool Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        private class Layer
        {
            public string name;
            public float weight;
            public RuntimeAnimatorController.State state;
            public RuntimeAnimatorController.State pending;
            public float time;
        }

        private RuntimeAnimatorController controller;
        private readonly List<Layer> layers = new List<Layer> { new Layer { name = "Base Layer", weight = 1f } };
        private readonly Dictionary<string, AnimatorControllerParameter> declared = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<RuntimeAnimatorController.State, StateMachineBehaviour[]> behaviours = new Dictionary<RuntimeAnimatorController.State, StateMachineBehaviour[]>();
        private readonly Vector3[] ikPositions = new Vector3[4];
        private readonly float[] ikPositionWeights = new float[4], ikRotationWeights = new float[4];
        public float speed = 1f;

        /// <summary>
        /// These hashes are FNV-1a, so the numbers differ from those Unity's StringToHash gives for
        /// the same name.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                layers.Clear();
                declared.Clear();
                values.Clear();
                behaviours.Clear();
                if (value == null)
                {
                    layers.Add(new Layer { name = "Base Layer", weight = 1f });
                    return;
                }
                for (int i = 0; i < value.layers.Count; i++)
                    layers.Add(new Layer { name = value.layers[i], weight = i == 0 ? 1f : 0f, pending = value.states.FirstOrDefault(s => s.layer == i) });
                foreach (AnimatorControllerParameter p in value.parameters)
                {
                    declared[p.name] = p;
                    values[p.name] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool;
                }
                foreach (RuntimeAnimatorController.State s in value.states)
                    behaviours[s] = s.behaviours.Select(b => Instantiate(b)).ToArray();
            }
        }

        public AnimatorControllerParameter[] parameters => declared.Values.ToArray();
        public int layerCount => layers.Count;

        private void Set(string name, AnimatorControllerParameterType type, object value)
        {
            // Setting an undeclared parameter creates it with the setter's type. Unity logs a
            // warning and leaves the Animator unchanged.
            if (!declared.ContainsKey(name)) declared[name] = new AnimatorControllerParameter { name = name, type = type };
            values[name] = value;
        }

        private T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(string name) => Get<bool>(name);
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get<float>(name);
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => Get<int>(name);
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, true);
        public void ResetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, false);

        public int GetLayerIndex(string layerName) => layers.FindIndex(l => l.name == layerName);
        public float GetLayerWeight(int layerIndex) => layers[layerIndex].weight;
        public void SetLayerWeight(int layerIndex, float weight) => layers[layerIndex].weight = weight;

        /// <summary>
        /// IK goals and weights are only stored and never read. Unity applies them to the avatar's
        /// pose during the IK pass.
        /// </summary>
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => ikPositions[(int)goal] = goalPosition;
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => ikPositionWeights[(int)goal] = value;
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => ikRotationWeights[(int)goal] = value;

        public T[] GetBehaviours<T>() where T : StateMachineBehaviour => behaviours.Values.SelectMany(b => b).OfType<T>().ToArray();

        /// <summary>
        /// An unknown state name yields a new empty state instead of the warning Unity logs. Either
        /// way the switch happens at the next Update.
        /// </summary>
        public void Play(string stateName, int layer = -1)
        {
            RuntimeAnimatorController.State state = controller?.states.FirstOrDefault(s => s.name == stateName && (layer < 0 || s.layer == layer));
            state ??= new RuntimeAnimatorController.State { name = stateName, layer = layer < 0 ? 0 : layer };
            layers[state.layer].pending = state;
        }

        /// <summary>
        /// Every state change is instant, with no blend, so no layer is ever in a transition and
        /// the next state info is always empty. Unity blends over the transition's duration.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        private AnimatorStateInfo Info(int layerIndex, RuntimeAnimatorController.State state, float time)
        {
            if (state == null) return default;
            return new AnimatorStateInfo
            {
                shortHash = StringToHash(state.name),
                pathHash = StringToHash(layers[layerIndex].name + "." + state.name),
                length = state.length,
                normalizedTime = state.length > 0f ? time / state.length : 0f
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(layerIndex, layers[layerIndex].state, layers[layerIndex].time);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        private StateMachineBehaviour[] Behaviours(RuntimeAnimatorController.State state)
            => state != null && behaviours.TryGetValue(state, out StateMachineBehaviour[] b) ? b : new StateMachineBehaviour[0];

        private bool Holds(RuntimeAnimatorController.Condition c)
        {
            object v = values.TryGetValue(c.parameter, out object o) ? o : null;
            float f = v is float fl ? fl : v is int i ? i : 0f;
            switch (c.mode)
            {
                case AnimatorConditionMode.If: return v is bool b && b;
                case AnimatorConditionMode.IfNot: return !(v is bool nb && nb);
                case AnimatorConditionMode.Greater: return f > c.threshold;
                case AnimatorConditionMode.Less: return f < c.threshold;
                case AnimatorConditionMode.Equals: return f == c.threshold;
                default: return f != c.threshold;
            }
        }

        private void Awake()
        {
            if (controller != null && behaviours.Count == 0) runtimeAnimatorController = controller;
        }

        private void Update()
        {
            for (int i = 0; i < layers.Count; i++)
            {
                Layer layer = layers[i];
                if (layer.pending == null && controller != null && layer.state != null)
                {
                    float normalized = layer.state.length > 0f ? layer.time / layer.state.length : 0f;
                    foreach (RuntimeAnimatorController.Transition t in controller.transitions)
                    {
                        if ((t.from != null && t.from != layer.state.name) || t.to == layer.state.name && t.from == null) continue;
                        if (t.exitTime >= 0f && normalized < t.exitTime) continue;
                        if (!t.conditions.All(Holds)) continue;
                        foreach (var c in t.conditions)
                            if (declared.TryGetValue(c.parameter, out var p) && p.type == AnimatorControllerParameterType.Trigger) values[c.parameter] = false;
                        layer.pending = controller.states.FirstOrDefault(s => s.name == t.to && s.layer == i);
                        break;
                    }
                }
                if (layer.pending != null)
                {
                    RuntimeAnimatorController.State old = layer.state;
                    // The old state's OnStateExit runs before the new state's OnStateEnter, in the
                    // same frame. Unity calls the new state's OnStateEnter when the transition
                    // starts and the old state's OnStateExit when it ends.
                    foreach (StateMachineBehaviour b in Behaviours(old)) b.OnStateExit(this, Info(i, old, layer.time), i);
                    layer.state = layer.pending;
                    layer.pending = null;
                    layer.time = 0f;
                    foreach (StateMachineBehaviour b in Behaviours(layer.state)) b.OnStateEnter(this, Info(i, layer.state, 0f), i);
                    continue;
                }
                float before = layer.time;
                // With speed at zero or below, time never moves forward, so the forward-only
                // window below fires no clip events. The frame that enters a state does not
                // advance time at all.
                layer.time += Time.deltaTime * speed;
                foreach (AnimationEvent e in layer.state?.events ?? Enumerable.Empty<AnimationEvent>())
                    if (e.time >= before && e.time < layer.time && !Runtime.SendMessage(gameObject, e.functionName, e.stringParameter == null ? new object[0] : new object[] { e.stringParameter }))
                        Debug.LogError("AnimationEvent '" + e.functionName + "' on state '" + layer.state.name + "' has no receiver!");
                foreach (StateMachineBehaviour b in Behaviours(layer.state)) b.OnStateUpdate(this, Info(i, layer.state, layer.time), i);
            }
        }
    }
}
