// Stand-in for the host game's enemy types (the enemy and its parts, its states, the director, the kinds the
// mod treats specially, and the colliders that hurt players), written from how the mod calls them; plain data
// for now.
using System.Collections.Generic;
using UnityEngine;

public enum EnemyState
{
    None,
    Spawn,
    Despawn,
    Chase,
    ChaseBegin,
    ChaseSlow,
    Investigate,
    Stunned,
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() { instance = this; }

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly) { }
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public Enemy Enemy;
    public string enemyName;
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public Transform CenterTransform;
    public EnemyParent EnemyParent;

    public bool HasHealth;
    public EnemyHealth Health;

    public EnemyRigidbody Rigidbody;

    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;

    public bool HasStateInvestigate;
    public EnemyStateInvestigate StateInvestigate;

    public bool HasStateChase;
    public EnemyStateChase StateChase;

    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead;

    public void NonStunHurtOverride(float time) { }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed;

    public void OverrideAgent(float speed, float acceleration, float time) { }
}

public class EnemyStateStunned : MonoBehaviour
{
    public void Set(float time) { }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public void Set(Vector3 position, bool pathfindOnly) { }
}

public class EnemyStateChase : MonoBehaviour
{
    public float Speed;
    public float Acceleration;
}

public class EnemyBirthdayBoy : MonoBehaviour
{
    public enum State
    {
        Idle,
        SeekPlayer,
        CreepyStare,
        Angry,
        Attack,
    }

    public State currentState;
}

public class EnemyDuck : MonoBehaviour
{
    public enum State
    {
        Idle,
        ChaseNavmesh,
        ChaseTowards,
        ChaseMoveBack,
        DeTransform,
        Leave,
    }

    public State currentState;
}

public class EnemyElsa : MonoBehaviour
{
    public enum State
    {
        Idle,
        Transform,
        ChaseBig,
        AttackBig,
    }

    public State currentState;
}

public class EnemyGnome : MonoBehaviour
{
    public enum State
    {
        Idle,
        Spawn,
        Despawn,
    }

    public Enemy enemy;
    public State currentState;
}

public class EnemyHeartHugger : MonoBehaviour
{
    public enum State
    {
        Idle,
        Aggro,
        Lure,
        Chomp,
    }

    public State currentState;
}

public class EnemyTricycle : MonoBehaviour
{
    public enum State
    {
        Idle,
        Notice,
        Chase,
        ChaseFast,
        ChaseUnder,
        ChaseOver,
        Attack,
        AttackOver,
        AttackUnder,
        Honk,
        Stuck,
    }

    public State currentState;
}

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic;
    public int playerDamage;
    public bool playerKill;
    public Enemy enemyHost;
    public bool hasCustomRaycastPosition;
    public Vector3 customRaycastPosition;
}
