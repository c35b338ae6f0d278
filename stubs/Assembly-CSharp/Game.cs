// Stand-in for the game (Assembly-CSharp): the classes the plug-in finds by name, with only the members it reaches.
using System.Runtime.CompilerServices;
using UnityEngine;

// 武器控制器：当前武器、槽位、变体 / the player's weapon controller
public class GunControl : MonoBehaviour
{
    public GameObject currentWeapon;
    public int currentSlotIndex;
    public int currentVariationIndex;
}

// 左轮：开火、抛硬币、穿刺蓄力 / revolver: fire, coin toss, pierce charge
public class Revolver : MonoBehaviour
{
    public GameObject coin;
    public float pierceCharge;
    public bool chargingPierce;

    // 补丁目标不可内联 / patch targets must not be inlined
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { }

    /// <summary>
    /// 从镜头前向上、向前抛出一枚硬币 / throws a coin up and forward from the camera.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowCoin()
    {
        Camera cam = Camera.main;
        Vector3 eye = cam != null ? cam.transform.position : new Vector3(0f, 1.6f, 0f);
        GameObject go = new GameObject("Coin");
        go.transform.position = eye + new Vector3(0f, 0f, 1f);
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.velocity = new Vector3(0f, 7f, 8f);
        go.AddComponent<Collider>();
        go.AddComponent<Coin>();
        coin = go;
    }
}

public class Shotgun : MonoBehaviour
{
    public float primaryCharge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { }
}

public class Nailgun : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { }
}

public class Railcannon : MonoBehaviour
{
    public float altCharge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { }
}

public class RocketLauncher : MonoBehaviour
{
    public float cbCharge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot() { }
}

public class Punch : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PunchStart() { }
}

public class ShotgunHammer : MonoBehaviour
{
    public float swingCharge;
    public bool chargingSwing;
}

/// <summary>
/// 撞击停顿：停顿期间时间冻结，按真实时间倒数到 0 后恢复 / hit-stop: time frozen while it counts down on unscaled time.
/// </summary>
public class TimeController : MonoBehaviour
{
    public float currentStop;

    public void HitStop(float length)
    {
        currentStop = length;
        Time.timeScale = 0f;
    }

    void Update()
    {
        if (currentStop <= 0f) return;
        currentStop = Mathf.Max(0f, currentStop - Time.unscaledDeltaTime);
        if (currentStop <= 0f) Time.timeScale = 1f;
    }
}

// 敌人：受伤扣血，血量归零即死亡 / enemy: damage takes health, death at 0
public class EnemyIdentifier : MonoBehaviour
{
    public bool dead;
    public float health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(float multiplier, float critMultiplier)
    {
        if (dead) return;
        health -= multiplier * Mathf.Max(1f, critMultiplier);
        if (health <= 0f) Death();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death()
    {
        dead = true;
    }
}

// 硬币：被打中后碎掉，不再更新 / coin: once shot it breaks on its next update
public class Coin : MonoBehaviour
{
    public bool shot;

    void Update()
    {
        if (shot) Destroy(gameObject);
        else CoinUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CoinUpdate() { }
}

public class NewMovement : MonoBehaviour
{
    public int hp = 100;
}
