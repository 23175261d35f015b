;; Stand-in for ld65 (the cc65 linker built for WASI). NOT the real linker: written for this
;; repository so that DischBuildService's ASM build runs to its end under Wasmtime. Invoked as
;; `ld65 -C nes.cfg bank_01.o bank_09.o ...` with the staging directory preopened as ".", it
;; checks that the config and every object exist and writes, for each bank_XX.o, a bank_XX.bin
;; one 16 KiB bank long (zero-filled: nothing is assembled). A missing file is reported on stderr
;; with exit code 1. A real cc65 build for WASI can take its place under the same resource name.
;; Build: wat2wasm ld65.wat -o ld65.wasm
(module
  (import "wasi_snapshot_preview1" "args_sizes_get" (func $args_sizes_get (param i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "args_get" (func $args_get (param i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "path_open" (func $path_open (param i32 i32 i32 i32 i32 i64 i64 i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "fd_write" (func $fd_write (param i32 i32 i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "fd_close" (func $fd_close (param i32) (result i32)))
  (import "wasi_snapshot_preview1" "proc_exit" (func $proc_exit (param i32)))
  (memory (export "memory") 2)

  ;; Scratch: 0 argc, 4 argv buffer size, 8 byte count, 12 opened fd, 16 iovec (ptr, len).
  ;; 1024 argv pointers, 2048 argv strings, 8192 output name, 65536 one zero-filled bank (16 KiB).
  (data (i32.const 512) "ld65: cannot open ")

  (func $strlen (param $p i32) (result i32)
    (local $n i32)
    (block $done
      (loop $next
        (br_if $done (i32.eqz (i32.load8_u (i32.add (local.get $p) (local.get $n)))))
        (local.set $n (i32.add (local.get $n) (i32.const 1)))
        (br $next)))
    (local.get $n))

  (func $write (param $fd i32) (param $ptr i32) (param $len i32)
    (i32.store (i32.const 16) (local.get $ptr))
    (i32.store (i32.const 20) (local.get $len))
    (drop (call $fd_write (local.get $fd) (i32.const 16) (i32.const 1) (i32.const 8))))

  (func $fail_open (param $name i32) (param $len i32)
    (call $write (i32.const 2) (i32.const 512) (i32.const 18))
    (call $write (i32.const 2) (local.get $name) (local.get $len))
    (i32.store8 (i32.const 600) (i32.const 10))
    (call $write (i32.const 2) (i32.const 600) (i32.const 1))
    (call $proc_exit (i32.const 1)))

  (func $open (param $name i32) (param $len i32) (param $oflags i32) (result i32)
    (if (result i32)
      (call $path_open (i32.const 3) (i32.const 1) (local.get $name) (local.get $len) (local.get $oflags)
        (i64.const 0x1FFFFFFF) (i64.const 0x1FFFFFFF) (i32.const 0) (i32.const 12))
      (then (i32.const -1))
      (else (i32.load (i32.const 12)))))

  ;; Fails the link unless name/len opens for reading.
  (func $require (param $name i32) (param $len i32)
    (local $fd i32)
    (local.set $fd (call $open (local.get $name) (local.get $len) (i32.const 0)))
    (if (i32.lt_s (local.get $fd) (i32.const 0))
      (then (call $fail_open (local.get $name) (local.get $len))))
    (drop (call $fd_close (local.get $fd))))

  (func (export "_start")
    (local $argc i32) (local $i i32) (local $arg i32) (local $len i32) (local $out i32)
    (drop (call $args_sizes_get (i32.const 0) (i32.const 4)))
    (local.set $argc (i32.load (i32.const 0)))
    (drop (call $args_get (i32.const 1024) (i32.const 2048)))
    (local.set $i (i32.const 1))
    (block $done
      (loop $next
        (br_if $done (i32.ge_u (local.get $i) (local.get $argc)))
        (local.set $arg (i32.load (i32.add (i32.const 1024) (i32.shl (local.get $i) (i32.const 2)))))
        (local.set $len (call $strlen (local.get $arg)))
        (if (i32.and (i32.eq (local.get $len) (i32.const 2))
                     (i32.eq (i32.load16_u (local.get $arg)) (i32.const 0x432d))) ;; "-C"
          (then
            ;; The config file named after -C must exist.
            (local.set $i (i32.add (local.get $i) (i32.const 1)))
            (if (i32.lt_u (local.get $i) (local.get $argc))
              (then
                (local.set $arg (i32.load (i32.add (i32.const 1024) (i32.shl (local.get $i) (i32.const 2)))))
                (call $require (local.get $arg) (call $strlen (local.get $arg))))))
          (else
            ;; An object "name.o": it must exist, and "name.bin" gets one zero-filled bank.
            (if (i32.and (i32.ge_u (local.get $len) (i32.const 2))
                         (i32.eq (i32.load16_u (i32.sub (i32.add (local.get $arg) (local.get $len)) (i32.const 2))) (i32.const 0x6f2e))) ;; ".o"
              (then
                (call $require (local.get $arg) (local.get $len))
                (memory.copy (i32.const 8192) (local.get $arg) (i32.sub (local.get $len) (i32.const 1)))
                (i32.store8 (i32.add (i32.const 8191) (local.get $len)) (i32.const 98))  ;; b
                (i32.store8 (i32.add (i32.const 8192) (local.get $len)) (i32.const 105)) ;; i
                (i32.store8 (i32.add (i32.const 8193) (local.get $len)) (i32.const 110)) ;; n
                (local.set $out (call $open (i32.const 8192) (i32.add (local.get $len) (i32.const 2)) (i32.const 9)))
                (if (i32.lt_s (local.get $out) (i32.const 0))
                  (then (call $fail_open (i32.const 8192) (i32.add (local.get $len) (i32.const 2)))))
                (call $write (local.get $out) (i32.const 65536) (i32.const 16384))
                (drop (call $fd_close (local.get $out)))))))
        (local.set $i (i32.add (local.get $i) (i32.const 1)))
        (br $next))))
)
