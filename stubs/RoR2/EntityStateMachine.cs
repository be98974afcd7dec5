/*
 * Stand-in for the game's state machines: a machine runs one EntityState at a time, starting in its
 * initial state; SetNextState takes the old state out (OnExit) and puts the new one in (outer set,
 * OnEnter); each fixed step runs the state's FixedUpdate. NetworkStateMachine lists the body's
 * machines for networking.
 */
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public CommonComponentCache commonComponents;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

        public void SetNextState(EntityState nextState)
        {
            state?.OnExit();
            state = nextState;
            nextState.outer = this;
            nextState.OnEnter();
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        private void Awake()
        {
            commonComponents = new CommonComponentCache
            {
                inputBank = GetComponent<InputBankTest>(),
                characterDirection = GetComponent<CharacterDirection>()
            };
            SetNextState(initialStateType.Instantiate());
        }

        private void FixedUpdate() => state.FixedUpdate();

        public struct CommonComponentCache
        {
            public InputBankTest inputBank;
            public CharacterDirection characterDirection;
        }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        internal EntityStateMachine[] stateMachines;
    }
}
